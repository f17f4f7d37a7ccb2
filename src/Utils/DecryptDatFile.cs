/*
 * Decrypts a file protected with the Windows data protection API by calling CryptUnprotectData in
 * crypt32.dll through P/Invoke. DecryptFile reads the whole file, builds the entropy from a fixed
 * prefix followed by the license string, decrypts the bytes and decodes the result as UTF-8. The
 * byte overload copies the cipher text and entropy into unmanaged blobs, calls the API with UI
 * forbidden, copies the result back and frees all three blobs in finally. Failures are logged
 * instead of thrown, so callers get an empty string or null.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace ROAHelper.Utils
{
    class DecryptDatFile
    {
        /// <summary>
        /// Mirrors the native DATA_BLOB layout, a byte count followed by a pointer to unmanaged
        /// memory, so the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DATA_BLOB
        {
            public int nData;
            public IntPtr pData;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CRYPTPROTECT_PROMPTSTRUCT
        {
            public int nSize;
            public int promptFlags;
            public IntPtr hwndApp;
            public String strPrompt;
        }

        IntPtr NullPtr = IntPtr.Zero;
        /// <summary>
        /// Passed as the flags argument so the API fails rather than showing a prompt when it would
        /// need user interaction.
        /// </summary>
        private const int CRYPTPROTECT_UI_FORBIDDEN = 1;
        private const string ENTROPY = "ENTROPY_PLACEHOLDER";
        private static readonly DecryptDatFile instance = new DecryptDatFile();

        /// <summary>
        /// Singleton Instance
        /// </summary>
        public static DecryptDatFile Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// An explicit static constructor keeps the type from being marked beforefieldinit, so the
        /// single instance is created when the class is first used.
        /// </summary>
        static DecryptDatFile()
        {

        }

        private DecryptDatFile()
        {
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool CryptUnprotectData(
                                    ref DATA_BLOB cipherText,
                                    ref String strDescription,
                                    ref DATA_BLOB entropy,
                                    IntPtr reserved,
                                    ref CRYPTPROTECT_PROMPTSTRUCT prompt,
                                    int flags,
                                    ref DATA_BLOB plainText);

        /// <summary>
        /// Returns empty on any failure, including a missing file, a failed read or a decryption
        /// the API rejects, because exceptions are caught here and the text is assigned only on
        /// success.
        /// </summary>
        public string DecryptFile(string strFilePath, string strLicense)
        {
            string strPlainText = String.Empty;
            try
            {
                string strEntropy = ENTROPY;
                // The license is appended to the fixed prefix, and decryption succeeds only when
                // this entropy matches the one used when the data was protected.
                strEntropy += strLicense;
                byte[] inputTextBytes = ReadFileContent(strFilePath);
                if (inputTextBytes != null)
                {
                    byte[] decryptedBytes = Decrypt(inputTextBytes, Encoding.UTF8.GetBytes(strEntropy));
                    if (decryptedBytes != null)
                    {
                        strPlainText = Encoding.UTF8.GetString(decryptedBytes);
                    }
                }
            }
            catch (Exception e)
            {
                ROAHelper.Logger.TraceMessageLocal.Error("OAUTH MIGRATION DecryptFile : Couldn't Decrypt the dat file " + e.ToString());
            }
            return strPlainText;
        }

        /// <summary>
        /// Reads the whole file into a buffer sized from its length; the stream is closed in
        /// finally even when a read throws.
        /// </summary>
        private byte[] ReadFileContent(string filePath)
        {
            byte[] data = null;
            FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            try
            {
                data = new byte[fs.Length];
                int bytesToRead = (int)fs.Length;
                int offset = 0;

                // Read may return fewer bytes than requested, so the loop advances offset until
                // all are read, e.g. a 10-byte file read as 6 then 4. A return of 0 ends the loop
                // early and leaves the rest of the buffer as zeros.
                while (bytesToRead > 0)
                {
                    int read = fs.Read(data, offset, bytesToRead);
                    if (read == 0)
                    {
                        break;
                    }
                    offset += read;
                    bytesToRead -= read;
                }
            }
            catch (Exception)
            {
                ROAHelper.Logger.TraceMessageLocal.Error("OAUTH MIGRATION ReadFileContent : Couldn't read the dat file " + filePath);
            }
            finally
            {
                fs.Close();
            }
            return data;
        }

        /// <summary>
        /// Sets no prompt flags, no owner window and no prompt text; nSize carries the marshaled
        /// size of the struct, which the API reads.
        /// </summary>
        private void InitializePrompt(ref CRYPTPROTECT_PROMPTSTRUCT promptStruct)
        {
            try
            {
                promptStruct.nSize = Marshal.SizeOf(typeof(CRYPTPROTECT_PROMPTSTRUCT));
                promptStruct.promptFlags = 0;
                promptStruct.hwndApp = NullPtr;
                promptStruct.strPrompt = null;
            }
            catch (Exception e)
            {
                ROAHelper.Logger.TraceMessageLocal.Error("OAUTH MIGRATION InitializePrompt : Failed to Initialize the Prompt " + e.ToString());
            }
        }

        /// <summary>
        /// Copies the array into memory from AllocHGlobal and stores the pointer and length in the
        /// blob; a null array becomes a zero-length block. The caller owns this memory, and Decrypt
        /// frees it in finally.
        /// </summary>
        private void InitializeBLOB(byte[] data, ref DATA_BLOB blob)
        {
            try
            {
                if (data == null)
                {
                    data = new byte[0];
                }

                blob.pData = Marshal.AllocHGlobal(data.Length);
                if (blob.pData == IntPtr.Zero)
                {
                    throw new Exception("Failed to allocate data to BLOB");
                }

                blob.nData = data.Length;
                Marshal.Copy(data, 0, blob.pData, data.Length);
            }
            catch (Exception e)
            {
                ROAHelper.Logger.TraceMessageLocal.Error("OAUTH MIGRATION InitializeBLOB : Failed to Initialize the BLOB " + e.ToString());
            }
        }

        /// <summary>
        /// Takes the UTF-8 bytes of inputText as cipher text and returns empty without calling the
        /// API when the input or the entropy is null or empty.
        /// </summary>
        public string Decrypt(string inputText, string entropyText)
        {
            string value = string.Empty;
            try
            {
                if (entropyText == null)
                    entropyText = string.Empty;

                byte[] plaintext = null;
                if (!string.IsNullOrEmpty(inputText) && !string.IsNullOrEmpty(entropyText))
                {
                    plaintext = Decrypt(Encoding.UTF8.GetBytes(inputText), Encoding.UTF8.GetBytes(entropyText));
                    if (plaintext != null)
                        value = Encoding.UTF8.GetString(plaintext);
                }
            }
            catch (Exception ex)
            {
                ROAHelper.Logger.TraceMessageLocal.Error("OAUTH MIGRATION Decrypt : exception" + ex.ToString());
            }
            return value;
        }

        /// <summary>
        /// Returns null when the API reports failure. On success the API allocates the plaintext
        /// blob, and its bytes are copied into a managed array before finally frees it.
        /// </summary>
        public byte[] Decrypt(byte[] inputTextBytes, byte[] entropyBytes)
        {
            byte[] plaintext = null;
            DATA_BLOB plainTextBlob = new DATA_BLOB();
            DATA_BLOB cipherTextBlob = new DATA_BLOB();
            DATA_BLOB entropyBlob = new DATA_BLOB();
            try
            {
                CRYPTPROTECT_PROMPTSTRUCT prompt = new CRYPTPROTECT_PROMPTSTRUCT();
                InitializePrompt(ref prompt);
                string desc = string.Empty;
                InitializeBLOB(inputTextBytes, ref cipherTextBlob);
                InitializeBLOB(entropyBytes, ref entropyBlob);
                int flags = CRYPTPROTECT_UI_FORBIDDEN;
                if (CryptUnprotectData(ref cipherTextBlob, ref desc, ref entropyBlob, IntPtr.Zero, ref prompt, flags, ref plainTextBlob))
                {
                    plaintext = new byte[plainTextBlob.nData];

                    Marshal.Copy(plainTextBlob.pData, plaintext, 0, plainTextBlob.nData);
                }
            }
            catch (Exception ex)
            {
                ROAHelper.Logger.TraceMessageLocal.Error("OAUTH MIGRATION Decrypt : Failed to Decrypt the dat file " + ex.ToString());
            }
            finally
            {
                // Each blob is freed only if its pointer was set, so blobs that were never filled
                // are skipped.
                if (plainTextBlob.pData != IntPtr.Zero)
                    Marshal.FreeHGlobal(plainTextBlob.pData);

                if (cipherTextBlob.pData != IntPtr.Zero)
                    Marshal.FreeHGlobal(cipherTextBlob.pData);

                if (entropyBlob.pData != IntPtr.Zero)
                    Marshal.FreeHGlobal(entropyBlob.pData);
            }
            return plaintext;
        }
    }
}
