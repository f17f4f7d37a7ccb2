/*
 * Declares native entry points in FeaturesBridge.DLL and kernel32, and wraps them in ProxyToQb as
 * an IDependencies implementation. Most wrappers catch exceptions and return a default
 * (IntPtr.Zero, 0, an empty string or false). SetPaymentTokenExpiringFlagToDB,
 * AcquirePaymentsPreMFARowLock, GetSBSSettingsFor, TrackOAuth2Info and IsMultiUserMode let
 * exceptions reach their callers. DependencyFactory keeps one process-wide IDependencies in a
 * static field, which stays null until a setter runs.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using ROAHelper.Model;
using System.Configuration.Internal;
using ROAHelper.Logger;
using DevDefined.OAuth.Framework;
using DevDefined.OAuth.Consumer;
using System.Windows;
namespace ROAHelper.Utils
{
	//Other QB specific utilities
	internal class FEATURESBRIDGE
	{
		[DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
		public static extern string GetQBDataFolder();

		[DllImport("FeaturesBridge.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr GetQBMainWindow();

		[DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
		public static extern string GetLogFileDirectory();

		/// <summary>
		/// IsTokenExpiring reads its OAUTH2 day keys through this; a value of 0 there means "not
		/// set".
		/// </summary>
		[DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
		public static extern int GetQBDataPrivateProfileInt(string keySection, string keyName);

		[DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
		public static extern void GetCompanyGuid(ref IntPtr companyGuid);

		[DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool DeleteString(IntPtr ptrString);

		/// <summary>
		/// Win32 call that returns the number of characters copied. With the "" default, a missing
		/// key yields 0.
		/// </summary>
		[DllImport("kernel32")]
		public static extern int GetPrivateProfileString(string section, string key, string def,
		System.Text.StringBuilder retVal, int size, string filePath);

		[DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetPaymentTokenExpiringFlagToDB();

		/// <summary>
		/// Marshals the return as a one-byte bool instead of the default four-byte BOOL.
		/// </summary>
		[DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		public static extern bool AcquireRowLockForPaymentsPreMFA();

		/// <summary>
		/// No CallingConvention is given here, so the default Winapi convention applies, unlike the
		/// Cdecl entries.
		/// </summary>
		[DllImport("FeaturesBridge.DLL")]
		public static extern int OpenQBPreMFABrowser(string url, string param);

		[DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
		public static extern string GetSBSSettingsFor(string pParam);

		[DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
		public static extern void TrackOAuth2Info(string infoString);

		[DllImport("FeaturesBridge.DLL")]
		public static extern Boolean IsMultiUserMode();
	}

	public class DependencyFactory
	{
		/// <summary>
		/// Shared by the whole process. Each setter overwrites it, and the last writer wins.
		/// </summary>
		private static IDependencies _dependencyObject;

		public static IDependencies GetDependenciesObject()
		{
			return DependencyFactory._dependencyObject;
		}

		public static void SetDependenciesObject(IDependencies dependency)
		{
			DependencyFactory._dependencyObject = dependency;
		}

		public static void CreateDependenciesObjectForQBDT()
		{
			DependencyFactory._dependencyObject = new ProxyToQb();
		}
	}

	public class ProxyToQb : IDependencies
	{
		/// <summary>
		/// Returns IntPtr.Zero when the bridge call throws, for example if the DLL cannot be
		/// loaded.
		/// </summary>
		public IntPtr GetQBMainWindow()
		{
			try
			{
				return FEATURESBRIDGE.GetQBMainWindow();
			}
			catch (Exception e)
			{
				Logger.TraceMessageLocal.Error("Failed to read custommized log file directory with error message " + e.ToString());
			}
			return IntPtr.Zero;
		}

		/// <summary>
		/// Reads an integer from ROAHelper.ini under the data folder. The folder string is joined
		/// directly, so it must end with a path separator. Returns 0 when the file or key is
		/// missing, or when int.Parse throws: "45" gives 45, "abc" gives 0 and a log entry. Values
		/// longer than the 255-character buffer are cut.
		/// </summary>
		public int GetINI(string keySection, string keyName)
		{
			int value = 0;
			System.Text.StringBuilder outputValue = new System.Text.StringBuilder(255);
			try
			{
				string iniFile = FEATURESBRIDGE.GetQBDataFolder();
				iniFile = iniFile + @"components\ROAHelper\ROAHelper.ini";
				if (File.Exists(iniFile))
				{
					int numResult = FEATURESBRIDGE.GetPrivateProfileString(keySection, keyName, "",
					outputValue, 255, iniFile);
					if (numResult > 0)
					{
						value = int.Parse(outputValue.ToString());
					}
				}
				return value;
			}
			catch (Exception e)
			{
				Logger.TraceMessageLocal.Error("Failed to read customized " + keyName + "with error message " + e.ToString());
			}
			return value;
		}

		/// <summary>
		/// Same lookup as GetINI, but in qbw.ini at the data folder root.
		/// </summary>
		public int GetQbwINI(string keySection, string keyName)
		{
			int value = 0;
			System.Text.StringBuilder outputValue = new System.Text.StringBuilder(255);
			try
			{
				string iniFile = FEATURESBRIDGE.GetQBDataFolder();
				iniFile = iniFile + @"qbw.ini";
				if (File.Exists(iniFile))
				{
					int numResult = FEATURESBRIDGE.GetPrivateProfileString(keySection, keyName, "",
					outputValue, 255, iniFile);
					if (numResult > 0)
					{
						value = int.Parse(outputValue.ToString());
					}
				}
				return value;
			}
			catch (Exception e)
			{
				Logger.TraceMessageLocal.Error("Failed to read customized " + keyName + "with error message " + e.ToString());
			}
			return value;
		}

		#region Dependencies

		public string GetLogFileDirectory()
		{
			string logFilePath = string.Empty;
			try
			{
				logFilePath = FEATURESBRIDGE.GetLogFileDirectory();
				return logFilePath;
			}
			catch (Exception e)
			{
				Logger.TraceMessageLocal.Error("Failed to read custommized log file directory with error message " + e.ToString());
			}
			return logFilePath;
		}

		public string GetDataFolder()
		{
			try
			{
				return FEATURESBRIDGE.GetQBDataFolder();
			}
			catch (Exception e)
			{
				Logger.TraceMessageLocal.Error("Failed to get QB data folder directory with error message " + e.ToString());
			}
			return string.Empty;
		}

		/// <summary>
		/// Has no catch. An exception reaches ShowPreMFAURL, which logs it, and the page is not
		/// opened.
		/// </summary>
		public void SetPaymentTokenExpiringFlagToDB()
		{
			FEATURESBRIDGE.SetPaymentTokenExpiringFlagToDB();
		}

		/// <summary>
		/// Acquire row lock for PaymentsPreMFA row
		/// This method will wait till the row lock is available
		/// </summary>
		/// <returns>true if lock is acquired</returns>
		public bool AcquirePaymentsPreMFARowLock()
		{
			// Also has no catch. A throw here ends ShowPreMFAURL before the flag is written or the
			// page opens.
			return FEATURESBRIDGE.AcquireRowLockForPaymentsPreMFA();
		}

		/// <summary>
		/// Opens Browser with the URL
		/// </summary>
		public bool OpenQBPreMFABrowser(string url, string param)
		{
			bool bReturn = false;
			try
			{
				int hr = FEATURESBRIDGE.OpenQBPreMFABrowser(url, param);
				// Only a native return of 0 counts as success; any other value gives false.
				if (0 == hr)
				{
					bReturn = true;
				}
			}
			catch (Exception e)
			{
				Logger.TraceMessageLocal.Error("Error in OpenQBPreMFABrowser: " + e);
			}
			return bReturn;
		}

		/// <summary>
		/// A static pass-through with no catch, so native failures reach the caller.
		/// </summary>
		public static string GetSBSSettingsFor(string pParam)
		{
			return FEATURESBRIDGE.GetSBSSettingsFor(pParam);
		}

		//FeaturesBridge method to collect telemetry info

		public static void TrackOAuth2Info(string pParam)
		{
			FEATURESBRIDGE.TrackOAuth2Info(pParam);
		}

		/// <summary>
		/// ShowPreMFAURL calls this before attempting the Payments row lock. A throw propagates to
		/// that method's catch.
		/// </summary>
		public bool IsMultiUserMode()
		{
			return FEATURESBRIDGE.IsMultiUserMode();
		}
	}
	#endregion
}
