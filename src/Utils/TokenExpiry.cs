using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace ROAHelper.Utils
{
	/// <summary>
	/// Do Not raise InteropServices exception when the API does not exists
	/// the API FeaturesBridge.IsTokenExpiredViaOCD is added only in 2019 1R
	/// </summary>
	class FeatureBridgeHelper
	{
		/// <summary>
		/// Imports resolve on first call. A DLL without the export throws
		/// EntryPointNotFoundException, so each call needs its own catch.
		/// </summary>
		[DllImport("FeaturesBridge.DLL", EntryPoint = "IsTokenExpiredViaOCD", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern bool IsTokenExpiredViaOCD(bool isPaymentId);

		[DllImport("FeaturesBridge.DLL", EntryPoint = "GetVersionValue", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern string GetVersionValue();

		[DllImport("FeaturesBridge.DLL", EntryPoint = "SetVersionToDB", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern void SetVersionToDB(string version, bool isPaymentId);

		[DllImport("FeaturesBridge.DLL", EntryPoint = "GetNumberOfDaysForTokenAlert", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern int GetNumberOfDaysForTokenAlert(bool isPaymentId);
	}

	/// <summary>
	/// Wraps the native calls so that any failure is logged and reported as a neutral value: false,
	/// an empty string or 0.
	/// </summary>
	public class TokenExpiry
	{
		private enum EXPIRY_TYPE
		{
			SOFT = 1,
			HARD = 2,
			OTHERS = 3,
		}

		/// <summary>
		/// Static method to check if the refresh token is not within 6 months
		/// Do not use any other method from this class
		/// </summary>
		/// <returns>true if the token has been expired, else false</returns>
		public static bool IsHardExpiry()
		{
			TokenExpiry tokenExpiry = new TokenExpiry();
			// Checks the non-payment token only.
			return tokenExpiry.IsTokenExpiredViaOCD(false);
		}

		/// <summary>
		/// Check if the token has been expired
		/// </summary>
		/// <returns>true if the token has been expired or less than 60 days, else false</returns>
		public bool IsTokenExpiredViaOCD(bool isPaymentId)
		{
			bool bIsExpired = false;
			try
			{
				bIsExpired = FeatureBridgeHelper.IsTokenExpiredViaOCD(isPaymentId);
			}
			catch (Exception e)
			{
				Logger.TraceMessageLocal.Error("IsTokenExpiredViaOCD Exception: " + e.ToString());
				// A failed call reads as "not expired", so no hard expiry is triggered.
				bIsExpired = false;
			}
			return bIsExpired;
		}

		public string GetVersionValue()
		{
			string version = String.Empty;
			try
			{
				version = FeatureBridgeHelper.GetVersionValue();
			}
			catch (Exception e)
			{
				Logger.TraceMessageLocal.Error("GetVersionValue Exception: " + e.ToString());
				version = String.Empty;
			}
			return version;
		}

		public void SetVersionToDB(bool isPaymentId)
		{
			try
			{
				// GetVersionValue never throws, so a failed version lookup still writes an empty
				// string.
				FeatureBridgeHelper.SetVersionToDB(GetVersionValue(), isPaymentId);
			}
			catch (Exception e)
			{
				Logger.TraceMessageLocal.Error("SetVersionToDB Exception: " + e.ToString());
			}
		}

		/// <summary>
		/// Get number of days for showing Token expiry alerts
		/// </summary>
		/// <returns>Number of days read from ECS/TPS</returns>
		public int GetNumberOfDaysForTokenAlert(bool isPaymentId)
		{
			// 0 means "no value". IsTokenExpiring then falls back to INI or caller values.
			int nDays = 0;
			try
			{
				nDays = FeatureBridgeHelper.GetNumberOfDaysForTokenAlert(isPaymentId);
			}
			catch (Exception e)
			{
				Logger.TraceMessageLocal.Error("GetNumberOfDaysForTokenAlert Exception: " + e.ToString());
			}
			return nDays;
		}
	}


}
