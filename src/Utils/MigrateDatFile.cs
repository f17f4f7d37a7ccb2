/*
 * Finds OAuth1 credentials left by an earlier install and hands them to OAuthMigration to get
 * OAuth2 access, then stores the user's details and records tracking events. The credentials come
 * from one of two places, chosen by parsing the previous-version string: a token string passed in
 * by the caller, or encrypted oauth .dat files found in subfolders of the common application data
 * folder. Those files are decrypted with license numbers read from a registration file. The
 * license list and the ordered file list are built once on the singleton and cached in fields, and
 * later email and token lookups reuse them. Each decrypted payload is read as XML, with a regex
 * fallback when it is not well-formed, and most methods catch and log their own exceptions and
 * return null, false or a partial result.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using ROAHelper.Model;
using ROAHelper.Logger;
using System.Text.RegularExpressions;
using Intuit.Spc.Authorization;
using ROAHelper;
using Intuit.Spc.Authorization.Data;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;

namespace ROAHelper.Utils
{
    /// <summary>
    /// Callers use it only through the static Instance. The private constructor prevents a second
    /// copy, which would hold its own cached license and file lists.
    /// </summary>
    public class MigrateDatFile
    {
        /// <summary>
        /// Hide Constructor from external consumers.
        /// </summary>
        private MigrateDatFile()
        {
            // Starts OAuthCreds as an empty credentials object, so the property is non-null until
            // a migration step replaces it.
            m_oAuthCreds = new OAuthCredentials();
        }
        
        /// <summary>
        /// Plain holder for one OauthDetails entry read from a decrypted .dat payload. The token
        /// parsers build one per entry and key them by UserId to find the requested email.
        /// </summary>
        internal class OAuth1Tokens
        {
            /// <summary>
            /// User Id - Email Id
            /// </summary>
            private string userId = null;

            /// <summary>
            /// Unique id for Consumer/App
            /// </summary>
            private string consumerKey = null;

            /// <summary>
            /// Unique secret for consumer/App
            /// </summary>
            private string consumerSecret = null;

            /// <summary>
            /// Unique id for the user consumer is accessing
            /// </summary>
            private string accessKey = null;

            /// <summary>
            /// Secret for accesskey... this creates signature by signing the API
            /// </summary>
            private string accessToken = null;

            /// <summary>
            /// Auth id of user assigned by OAuth server.
            /// </summary>
            private string oAuthId = null;

            /// <summary>
            /// OAuth Source used.
            /// </summary>
            private string oAuthSource = null;

            /// <summary>
            /// Gets The Email id of user
            /// </summary>
            public string UserId
            {
                get { return userId; }
                set { userId = value; }
            }

            /// <summary>
            /// Consumer key that's registered with OAuth.
            /// </summary>
            public string ConsumerKey
            {
                get { return consumerKey; }
                set { consumerKey = value; }
            }

            /// <summary>
            /// Consumer secret that's registered with OAuth.
            /// </summary>
            public string ConsumerSecret
            {
                get { return consumerSecret; }
                set { consumerSecret = value; }
            }

            /// <summary>
            /// Access key that's recieved from OAuth.
            /// </summary>
            public string AccessKey
            {
                get { return accessKey; }
                set { accessKey = value; }
            }

            /// <summary>
            /// Access token that's recieved from OAuth.
            /// </summary>
            public string AccessToken
            {
                get { return accessToken; }
                set { accessToken = value; }
            }

            /// <summary>
            /// OAuth id of user.
            /// </summary>
            public string OAuthId
            {
                get { return oAuthId; }
                set { oAuthId = value; }
            }

            /// <summary>
            /// OAuth source used.
            /// </summary>
            public string OAuthSource
            {
                get { return oAuthSource; }
                set { oAuthSource = value; }
            }
        }

        /// <summary>
        /// Holds the result of the last successful migration or user-detail lookup.
        /// MigrateFromOAuth1ToOAuth2 assigns it and callers read it through OAuthCreds.
        /// </summary>
        private  OAuthCredentials m_oAuthCreds;


        /// <summary>
        /// License numbers used as decryption keys, stored in the dashed form and without
        /// duplicates. The field is null until FillAllDatFilesInformation runs.
        /// </summary>
        private  List<string> m_licenseList;
        /// <summary>
        /// Paths of oauth .dat files, ordered from the highest folder number to the lowest. Each
        /// path is tried against the licenses in list order.
        /// </summary>
        private  List<string> m_datFileList;

        /// <summary>
        /// Setting this or DatFileList to null makes the next email or token lookup rebuild both
        /// lists. An empty list is not null, so it is kept and never rebuilt.
        /// </summary>
        public List<string> LicenseList
        {
            get { return m_licenseList; }
            set { m_licenseList = value; }
        }

        public List<string> DatFileList
        {
            get { return m_datFileList; }
            set { m_datFileList = value; }
        }

        public OAuthCredentials OAuthCreds
        {
            get { return m_oAuthCreds; }
            set { m_oAuthCreds = value; }
        }
        
        /// <summary>
        /// Singleton instance of MigrateDatFile.
        /// </summary>
        static readonly MigrateDatFile instance = new MigrateDatFile();

        /// <summary>
        /// Singleton Instance getter.
        /// </summary>
        public static MigrateDatFile Instance
        {
            get { return instance; }
        }
        
        /// <summary>
        /// Get all Emails from all .dat files present.
        /// </summary>
        /// <param name="currMajorVersion"></param>
        /// <param name="counter"></param>
        public static string[] GetAllEmails(int currMajorVersion, ref int counter)
        {
            // Stays null if anything in the try throws, so callers must handle a null array, and
            // counter is then left unchanged.
            string[] emails = null;
            try
            {
                List<string> allValidEMails = new List<string>();
                // The first call builds and caches the license and file lists, so the
                // currMajorVersion passed on that first call fixes the file list for every later
                // call.
                Instance.GetAllVaildEMailsFromDatFiles(ref allValidEMails, currMajorVersion);

                // counter receives the number of distinct emails, which equals the returned
                // array's length.
                counter = allValidEMails.Count;
                emails = allValidEMails.ToArray();
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION - GetAllEmails Exception: " + ex.ToString());
            }

            return emails;
        }
        
        /// <summary>
        /// Gets all Email Ids from all .dat files that are valid.
        /// </summary>
        /// <param name="allValidEMails"></param>
        public void GetAllVaildEMailsFromDatFiles(ref List<string> allValidEMails, int currMajorVersion)
        {

            try
            {
                // Lazy fill: once both lists exist they stay cached on the singleton for all later
                // calls.
                if (null == m_licenseList || null == m_datFileList)
                    FillAllDatFilesInformation(currMajorVersion);

                allValidEMails.Clear();
                // Files are visited newest first. For each file the licenses are tried in order
                // until one decrypts to a non-empty string; only that payload is read, and the
                // break then moves on to the next file.
                foreach (string datFileName in m_datFileList)
                {
                    foreach (string license in m_licenseList)
                    {
                        string decryptedDat = DecryptDatFile.Instance.DecryptFile(datFileName, license);
						if (!String.IsNullOrEmpty(decryptedDat))
                        {
                            List<string> emails = new List<string>();
                            GetEmailsUseXML(decryptedDat, ref emails);

                            // Union drops duplicates, so an email found in several files appears
                            // once, in first-seen order. The ref list is replaced by a new list
                            // rather than appended to.
                            allValidEMails = allValidEMails.Union(emails).ToList();
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION : GetAllVaildEMailsFromDatFiles exception - " + ex.ToString());
            }
        }

        /// <summary>
        /// Fills allver och dat files information required.
        /// Valid Files and Licenses too.
        /// </summary>
        private void FillAllDatFilesInformation(int currMajorVersion)
        {
            try
            {
                // Licenses are read before files. Both helpers catch their own errors, so each
                // list is left non-null even when its source could not be read.
                m_licenseList = new List<string>();
                ParseAndGetAllLicensesFromDatFile(ref m_licenseList);

                m_datFileList = new List<string>();
                GetAllValidDatFiles(currMajorVersion, ref m_datFileList);                
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION : FillAllDatFilesInformation exception - " + ex.ToString());
            }
        }


        /// <summary>
        /// Migration API.
        /// </summary>
        /// <param name="strOIIUser"></param>
        public static bool Migrate(string strOIIUser, bool bIsWebRegFlag, string prevVersion, int currMajorVersion, bool bIsMigrationFlagAvailableInDB, string nirvanaOAuth1Tokens)
        {
            // Returns false when MigrateFromOAuth1ToOAuth2 throws past its own handler.
            bool result = false;
            try
            {
                result = Instance.MigrateFromOAuth1ToOAuth2(strOIIUser, bIsWebRegFlag, prevVersion, currMajorVersion, bIsMigrationFlagAvailableInDB, nirvanaOAuth1Tokens);
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION - Migrate Exception: " + ex.ToString());
            }

            return result;
        }

        /// <summary>
        /// Migrate API.
        /// </summary>
        /// <param name="oiiUser"></param>
        public bool MigrateFromOAuth1ToOAuth2(string oiiUser, bool bIsWebRegFlag, string prevVersion, int currMajorVersion, bool bIsMigrationFlagAvailableInDB, string nirvanaOAuth1Tokens)
        {
            bool result = false;
            try
            {
                // When the helper returns no OAuth2 header for this user, migration is attempted.
                // Otherwise the else branch reports success without calling OAuthMigration.
                if (String.IsNullOrEmpty(DRATETIAHelper.GetOAuth2HeaderInfo(false, oiiUser)))
                {
                    bool skipScenarioWith2132 = false;
                    // Only the non-web-registration path can be skipped, and only when the caller
                    // reports the migration flag in the database. On the web-registration path
                    // migration always proceeds. A skipped run returns false and tracks no event.
                    if (!bIsWebRegFlag)
                    {
                        skipScenarioWith2132 = bIsMigrationFlagAvailableInDB;
                    }

                    if(!skipScenarioWith2132)
                    {
                        // The token source depends on prevVersion: either the nirvanaOAuth1Tokens
                        // string is parsed, or the .dat files are searched for oiiUser.
                        OAuthCredentials oAuth1Creds = GetOAuth1TokensFromPrevQB(oiiUser, prevVersion, currMajorVersion, nirvanaOAuth1Tokens);
                        if (null != oAuth1Creds)
                        {
                            DRATETIAOptions op = new DRATETIAOptions(oiiUser, false);
                            op.OfferingId = Model.OfferingID.IntuitSbgQuickbooksWinUs;
                            string userName = string.Empty;

                            // userName is passed by ref but is not read afterwards in this method.
                            result = OAuthMigration.MigrateFromOAuth1ToOAuth2(oAuth1Creds, op, ref userName);

                            if (result)
                            {
                                // After success, GetUserDetails fills the same credentials object
                                // from the OAuth2 side and it is then stored in OAuthCreds, so
                                // callers see the migrated user.
                                GetUserDetails(ref oAuth1Creds, op);
                                OAuthCreds = oAuth1Creds;

                                if (bIsWebRegFlag)
                                {
                                    // Each outcome is tracked in two variants, web registration or
                                    // file open, chosen by bIsWebRegFlag.
                                    Tracking.TrackEvent(TrackingConstants.TrackingCode.oAuth2_Migration_WebReg_Success, string.Empty);
                                }
                                else if (!bIsWebRegFlag)
                                {
                                    Tracking.TrackEvent(TrackingConstants.TrackingCode.oAuth2_Migration_FileOpen_Success, string.Empty);
                                }
                            }
                            else
                            {
                                TraceMessageLocal.Error("OAUTH2 MIGRATION : Migration failed");
                                if (bIsWebRegFlag)
                                {
                                    // Failure events carry OAuthMigration.FailureString as their
                                    // detail text.
                                    Tracking.TrackEvent(TrackingConstants.TrackingCode.oAuth2_Migration_WebReg_Fail, OAuthMigration.FailureString);
                                }
                                else if (!bIsWebRegFlag)
                                {
                                    Tracking.TrackEvent(TrackingConstants.TrackingCode.oAuth2_Migration_FileOpen_Fail, OAuthMigration.FailureString);
                                }
                            }
                        }
                        else
                        {
                            TraceMessageLocal.Error("OAUTH2 MIGRATION : Couldn't find OAUTH1 tokens");
                            if (bIsWebRegFlag)
                            {
                                Tracking.TrackEvent(TrackingConstants.TrackingCode.oAuth2_Migration_WebReg_NoOAuth1Tokens, string.Empty);
                            }
                            else if (!bIsWebRegFlag)
                            {
                                Tracking.TrackEvent(TrackingConstants.TrackingCode.oAuth2_Migration_FileOpen_NoOAuth1Tokens, string.Empty);
                            }
                        }
                    }
                }
                else
                {
                    // An existing OAuth2 header counts as success whatever the two flags hold.
                    result = true;
                    if(!bIsWebRegFlag && (false == bIsMigrationFlagAvailableInDB))
                    {
                        // There is a need to Enumerate this exact scenario...
                        // The scenario will hit for 2132 >>> 2131 >>> 2131(not closed properly)..
                        // In that scenario, we need a way to get the user details.
                        DRATETIAOptions op = new DRATETIAOptions(oiiUser, false);
                        op.OfferingId = Model.OfferingID.IntuitSbgQuickbooksWinUs;

                        // A fresh credentials object is used, so no OAuth1 keys are carried over
                        // and only the fields GetUserDetails sets are filled.
                        OAuthCredentials oauth = new OAuthCredentials();
                        GetUserDetails(ref oauth, op);
                        OAuthCreds = oauth;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception leaves result at its last value: false before a successful
                // migration, and true if the failure came after one, for example during tracking.
                TraceMessageLocal.Error("OAUTH2 MIGRATION : Migrate Exception - " + ex.ToString());
            }

            return result;
        }

        /// <summary>
        /// Gets User Details from OAUTH2 using Access token
        /// </summary>
        /// <param name="oAuth1Creds">OAuth1Credentials also will be OAuth2 converted tokens. So use the same credentials to get user details from OAuth2 server.</param>
        /// <param name="options">DRATETIA OAuth options.</param>
        private void GetUserDetails(ref OAuthCredentials oAuth1Creds, DRATETIAOptions options)
        {
            try
            {
                // Get UserDetails from OAUTH2 Using at.
                OAuthMigration migrationInstance = new OAuthMigration(options);
                // Task.Run(...).Result blocks the calling thread until GetUserInfo finishes. A
                // failure there surfaces as an AggregateException and lands in the catch below.
                UserInfoResponse userDetails = Task.Run(() => migrationInstance.GetUserInfo()).Result;

                if (null != userDetails)
                {
                    // Only the first full name is used. An empty FullNames list makes the index
                    // throw, so the catch runs and AuthId and Email are left unset.
                    if (null != userDetails.FullNames)
                    {
                        Intuit.Spc.Authorization.Data.FullName fullName = userDetails.FullNames[0];
                        oAuth1Creds.FName = fullName.GivenName;
                        oAuth1Creds.LName = fullName.Surname;
                    }
                    oAuth1Creds.AuthId = userDetails.UserId;
                    oAuth1Creds.Email = userDetails.Username;

                    // The four OAuth1 key fields are overwritten with fixed literal strings after
                    // the user details are copied. The returned object therefore no longer holds
                    // the OAuth1 key values it came in with.
                    oAuth1Creds.AccessKey = "InvalidAccessKey";
                    oAuth1Creds.AccessKeySecret = "InvalidAccessKeySecret";
                    oAuth1Creds.ConsumerKey = "InvalidConsumerKey";
                    oAuth1Creds.ConsumerKeySecret = "InvalidConsumerKeySecret";
                }
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION : GetUserDetails - Retrieving user info  Exception: " + ex.ToString());
            }
        }


        /// <summary>
        /// Checks If prevoius version is below Pine(R11) and hence has the tokens in Db.
        /// </summary>
        /// <param name="prevVersions"></param>
        /// <returns></returns>
        private bool IsPreviousVersionBelowNirvanaR11(string prevVersions)
        {
            bool result = false;
            try
            {
                // Lets parse and check
                string majorVersion = string.Empty, minorVersion = string.Empty;

                // Example: if the second-to-last line is "V23.0 R10 x", major is "23" and minor is
                // "10", so the check below returns true. A minor of 11 or more, or any other
                // major, returns false.
                GetMajorAndMinorVersion(prevVersions, ref majorVersion, ref minorVersion);

                // Empty parts mean the string could not be parsed, and the answer is false.
                // Non-numeric parts make Convert.ToInt32 throw, and the catch also leaves false.
                if (!string.IsNullOrEmpty(majorVersion) && !string.IsNullOrEmpty(minorVersion))
                {
                    int major = Convert.ToInt32(majorVersion);
                    if (major == 23)
                    {
                        int minor = Convert.ToInt32(minorVersion);
                        if (major == 23 && minor < 11)
                        {
                            result = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION : IsPreviousVersionBelowNirvanaR11  Exception: " + ex.ToString());
            }
            return result;
        }

        private OAuthCredentials GetOAuth1TokensFromDatFiles(string strEmailID, int currMajorVersion)
        {
            OAuthCredentials oAuthCreds = null;

            try
            {
                // The same lazy fill as the email scan, sharing the same cached lists.
                if (null == m_licenseList || null == m_datFileList)
                    FillAllDatFilesInformation(currMajorVersion);

                string decryptedDat = String.Empty;
                // Unlike the email scan, a file that decrypts but holds no valid entry for the
                // email is retried with the remaining licenses before the next file. The first
                // matching credentials, from the newest file, are returned at once.
                foreach (string datFileName in m_datFileList)
                {
                    foreach (string license in m_licenseList)
                    {
                        decryptedDat = DecryptDatFile.Instance.DecryptFile(datFileName, license);
						if (!String.IsNullOrEmpty(decryptedDat))
                        {
                            oAuthCreds = GetOAuth1TokensFromStringUseXML(decryptedDat, strEmailID);
                            if (null != oAuthCreds)
                            {
                                return oAuthCreds;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION : GetOAuth1TokensFromDatFiles  Exception: " + ex.ToString());
            }

            // Null when no file and license pair yields credentials for the email.
            return oAuthCreds;
        }

        private OAuthCredentials GetOAuth1TokensFromPrevQB(string strEmailID, string prevVersions, int currMajorVersion, string nirvanaOAuth1Tokens)
        {
            OAuthCredentials retCreds = null;
            try
            {
                // Only one source is used. When the token string is empty, null is returned
                // without falling back to the .dat files.
                if (IsPreviousVersionBelowNirvanaR11(prevVersions))
                {
                    // Db is my data source.... 
                    // Ideal scenario is Prev version is Nirvana<11 and the tokens are in registry.
                    retCreds = ParseOAuthTokens(nirvanaOAuth1Tokens);
                }
                else
                {
                    // Get tokens from .dat file.
                    // Ideal scenario is Prev version has multiple unique company dat files.
                    retCreds = GetOAuth1TokensFromDatFiles(strEmailID, currMajorVersion);
                }
            }
            catch(Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION : GetOAuth1TokensFromPrevQB Exception - " + ex.ToString());
            }
            return retCreds;
        }

        /// <summary>
        /// Get major and minor version
        /// </summary>
        /// <param name="prevVersions"></param>
        /// <param name="strMajor"></param>
        /// <param name="strMinor"></param>
        private void GetMajorAndMinorVersion(string prevVersions, ref string strMajor, ref string strMinor)
        {
            try
            {
                // Split and get previous installed version for nirvana.
                String[] lines = prevVersions.Split(new String[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                // At least two non-empty lines are needed, because the second-to-last line is
                // read, not the last.
                int len = lines.Length;

                // Check if Guid was written more than once...
                // this check will prevent the conversion from skipping
                if (len > 1)
                {
                    // That line must split on spaces into three or more parts; the first gives the
                    // major number and the second the minor.
                    string[] nameVersion = lines[len - 2].Split(' ');
                    if (nameVersion.Length >= 3)
                    {
                        // Each part is cut from its first digit. A part with no digit makes
                        // IndexOfAny return -1 and Substring throw; the catch logs it and leaves
                        // any later output unset. Major is also cut at its first '.', so "23.0"
                        // becomes "23".
                        strMajor = nameVersion[0].Substring(nameVersion[0].IndexOfAny("0123456789".ToCharArray()));
                        if(strMajor.Contains('.'))
                            strMajor = strMajor.Remove(strMajor.IndexOf('.'));

                        strMinor = nameVersion[1].Substring(nameVersion[1].IndexOfAny("0123456789".ToCharArray()));
                    }
                }
            }
            catch(Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION : GetMajorAndMinorVersion Exception - " + ex.ToString());
            }
        }

        /// <summary>
        /// Parses and gets all valid licenses from qbregistration.dat file.
        /// </summary>
        /// <param name="licenses"></param>
        private void ParseAndGetAllLicensesFromDatFile(ref List<string> licenses)
        {
            try
            {
                // Clears the caller's list first, so repeated calls do not pile up entries.
                licenses.Clear();

                // The path is built from the common application data folder plus a fixed relative
                // path, so it does not depend on the current user.
                string datFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                datFilePath += @"\Common Files\Intuit\QuickBooks\qbregistration.dat";

                if (File.Exists(datFilePath))
                {
                    try
                    {
                        string licNo = string.Empty;
                        XmlDocument doc = new XmlDocument();
                        doc.Load(datFilePath);
                        // Each VERSION element may hold several FLAVOR children, and each
                        // contributes its LicenseNumber text. A FLAVOR without LicenseNumber makes
                        // SelectSingleNode return null, and the general catch below then keeps
                        // only the licenses read so far.
                        foreach (XmlNode versionNode in doc.GetElementsByTagName("VERSION"))
                        {
                            foreach (XmlNode flavorNode in versionNode.SelectNodes("FLAVOR"))
                            {
                                licNo = flavorNode.SelectSingleNode("LicenseNumber").InnerText;

                                // Numbers not in the 4-4-4-3 dashed form are reformatted, so the
                                // same license stored in different forms collapses into one entry.
                                if (!IsLicenseValid(licNo))
                                {
                                    ModifyLicense(ref licNo);
                                }

                                if (!licenses.Contains(licNo))
                                    licenses.Add(licNo);
                            }
                        }
                    }
                    catch (XmlException)
                    {
                        // Malformed XML falls back to a regex over the raw file text, starting
                        // again from an empty list.
                        licenses.Clear();
                        string strRegFileContents = System.IO.File.ReadAllText(datFilePath);
                        // Without RegexOptions.Singleline, the lazy group does not cross line
                        // breaks, so only numbers whose opening and closing tags share a line are
                        // matched.
                        Regex regex = new Regex(Regex.Escape("<LicenseNumber>") + "(.*?)" + Regex.Escape("</LicenseNumber>"));
                        foreach(object o1 in regex.Matches(strRegFileContents))
                        {
                            string licNo = ((Match)o1).Groups[1].Value;
                            if (!IsLicenseValid(licNo))
                            {
                                ModifyLicense(ref licNo);
                            }

                            if (!licenses.Contains(licNo))
                                licenses.Add(licNo);
                        }

                    }
                    catch (Exception ex)
                    {
                        TraceMessageLocal.Error("OAUTH2 MIGRATION : ParseAndGetAllLicensesFromDatFile Exception - " + ex.ToString());
                    }
                }
                else
                {
                    TraceMessageLocal.Error("OAUTH2 MIGRATION : Cannot find the registration file");
                }
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION : ParseAndGetAllLicensesFromDatFile Exception - " + ex.ToString());
            }
        }
        
        /// <summary>
        /// Scans the given directories for folders whose name contains the literal checked below
        /// and that hold an oauth .dat file for the current user. Each file path is keyed by a
        /// number taken from the folder name's last word, and the reversed comparer sorts keys from
        /// highest to lowest.
        /// </summary>
        private SortedDictionary<int, string> GetValidDatFilesInOrder(string[] dirs)
        {
            
            // Keys are unique. Of two folders that yield the same number, the first one found is
            // kept.
            SortedDictionary<int, string> validDirs = new SortedDictionary<int, string>(Comparer<int>.Create((x, y) => y.CompareTo(x)));

            try
            {
                foreach (string strDir in dirs)
                {
                    FileInfo fInfo = new FileInfo(strDir);
                    string name = fInfo.Name;
                    if (name.Contains("QuickBooks"))
                    {
                        string pathToDatFile = strDir + @"\iamdata\";
                        string strFileName = @"oauth";
                        // The file name is oauth_<user>.dat when Environment.UserName is set, and
                        // oauth.dat otherwise.
                        string userName = Environment.UserName;
                        if (!string.IsNullOrEmpty(userName))
                        {
                            strFileName = strFileName + "_" + userName + ".dat";
                        }
                        else
                        {
                            strFileName = @"oauth.dat";
                        }

                        pathToDatFile += strFileName;
                        if (File.Exists(pathToDatFile))
                        {
                            // The number comes from the last space-separated word. If the word
                            // contains "20", its first two characters are dropped ("2023" gives
                            // 23); otherwise only its first two characters are kept ("23.0" gives
                            // 23).
                            int lastIndex = name.LastIndexOf(" ");
                            string strRet = name.Substring(lastIndex);
                            strRet = strRet.Trim();
                            if (strRet.Contains("20"))
                            {
                                strRet = strRet.Substring(2); // replace 20
                            }
                            else
                            {
                                strRet = strRet.Substring(0, 2);
                            }
                            
                            // A word that does not parse as an integer makes Convert.ToInt32
                            // throw. That ends the whole scan, and the entries gathered so far are
                            // returned.
                            if (!string.IsNullOrEmpty(strRet) && !validDirs.ContainsKey(Convert.ToInt32(strRet)))
                            {
                                // We have a valid dat file here.
                                validDirs.Add(Convert.ToInt32(strRet), pathToDatFile);
                            }
                        }
                    }
                }// for each
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION : GetValidDatFilesInOrder Exception - " + ex.ToString());
            }
            return validDirs;
        }

        /// <summary>
        /// Gets All Valid Dat Files in a order.
        /// Here the order is from the newest version to the oldest.
        /// </summary>
        /// <param name="validFiles">Valid Files.</param>
        private void GetAllValidDatFiles(int currMajorVersion, ref List<string> validFiles)
        {
            try
            {
                // Get the path to AppData folder
                string strSearchPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                // Construct the full path to Intuit folder in AppData.
                strSearchPath += @"\Intuit";
                   
                // Only immediate subfolders are searched. If the folder does not exist,
                // GetDirectories throws and validFiles stays empty.
                string[] dirs = System.IO.Directory.GetDirectories(strSearchPath);
                // Limit to PR1 to 11 dat files... 
                int limit = currMajorVersion - 10;
                // Keys above currMajorVersion - 10 are dropped. Example: currMajorVersion 34 gives
                // a limit of 24, so folders keyed 24, 23 and 22 are kept in that order and 25 or
                // higher are skipped.
                foreach (var pair in GetValidDatFilesInOrder(dirs))
                {
                    if (pair.Key <= limit)
                    {
                        validFiles.Add(pair.Value);
                    }
                }
            }
            catch(Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION : GetAllValidDatFiles Exception - " + ex.ToString());
            }
        }

        /// <summary>
        /// Parses the OAuth tokens from one string into OAuthCredentials.
        /// </summary>
        /// <param name="token"></param>
        /// <returns>OAuthCredentials</returns>
        private OAuthCredentials ParseOAuthTokens(string token)
        {
            // Null or empty input gives null, which the migration treats as no OAuth1 tokens
            // found. Any other string always yields an object, even if no key is present and all
            // four values are empty.
            if (string.IsNullOrEmpty(token))
                return null;

            // The token string is read as name=value pairs separated by '&'.
            string consumerKey = ExtractParameterValue(token, "ConsumerKey");
            string consumerKeySecret = ExtractParameterValue(token, "ConsumerKeySecret");
            string accessKey = ExtractParameterValue(token, "AccessKey");
            string accessKeySecret = ExtractParameterValue(token, "AccessKeySecret");

            OAuthCredentials retCreds = new OAuthCredentials();
            retCreds.SetOauthKeys(consumerKey, consumerKeySecret,
                                accessKey, accessKeySecret,
                                 string.Empty, string.Empty,
                                 string.Empty, string.Empty);
            return retCreds;
        }

        /// <summary>
        /// Extracts parameter value(OAuth tokes)
        /// </summary>
        /// <param name="csrParameters"></param>
        /// <param name="csrName"></param>
        /// <returns></returns>
        private string ExtractParameterValue(string csrParameters, string csrName)
        {
            string value = String.Empty;
            string searchValue = csrName + "=";
            // Takes the text after the first "name=" up to the next '&' or the end of the string.
            // Example: in "ConsumerKey=abc&AccessKey=def", the ConsumerKey value starts at 12 and
            // ends at the '&' at 15, giving "abc". AccessKey has no '&' after it, so its value
            // runs to the end and is "def".
            int startPos = csrParameters.IndexOf(searchValue);
            if (startPos > -1)
            {
                int valuePos = startPos + searchValue.Length;
                // The search starts one character back, on the '=', which can never be '&', so the
                // result is the same as starting at valuePos.
                int endPos = csrParameters.IndexOf("&", valuePos - 1);
                if (endPos == -1)
                    endPos = csrParameters.Length;

                int valueLength = endPos - valuePos;
                // An empty value, as in "AccessKey=&", gives a length of zero, and the empty
                // string is returned.
                if (valueLength > 0)
                {
                    value = csrParameters.Substring(valuePos, valueLength);
                }
            }

            return value;
        }
        
        /// <summary>
        /// Gets Emails from decrypted data using regex.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="emails"></param>
        private  void GetEmails(string data, ref List<string> emails)
        {
            try
            {

                // Regex fallback for payloads that are not well-formed XML. Without Singleline, an
                // OauthDetails block that spans lines is not matched.
                Regex xmlReg = new Regex(Regex.Escape("<OauthDetails>") + "(.*?)" + Regex.Escape("</OauthDetails>"));
                MatchCollection xmlRegData = xmlReg.Matches(data);

                foreach (Match match in xmlRegData)
                {
                    string mailToken = match.Groups[1].Value;

                    string consumerKey = Regex.Match(mailToken, "<ConsumerKey>(.*?)</ConsumerKey>").Groups[1].Value;
                    string consumerKeyScr = Regex.Match(mailToken, "<ConsumerSecret>(.*?)</ConsumerSecret>").Groups[1].Value;
                    string accessKey = Regex.Match(mailToken, "<AccessKey>(.*?)</AccessKey>").Groups[1].Value;
                    string accessKeySecret = Regex.Match(mailToken, "<AccessToken>(.*?)</AccessToken>").Groups[1].Value;
                    // The tag name UsreId must match the payload's spelling exactly. An entry
                    // without it still passes the key check below and adds an empty string.
                    string usrId = Regex.Match(mailToken, "<UsreId>(.*?)</UsreId>").Groups[1].Value;
                    
                    // This will take care of not sending out emails for invalid user emails.
                    if (!string.IsNullOrEmpty(consumerKey) && !string.IsNullOrEmpty(consumerKeyScr) &&
                        !string.IsNullOrEmpty(accessKey) && !string.IsNullOrEmpty(accessKeySecret))
                    {
                        emails.Add(usrId);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION GetEmails Exception: " + ex.ToString());
            }

        }

        /// <summary>
        /// Gets user email ids from the decrypted data using XML parser.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="emails"></param>
        private void GetEmailsUseXML(string data, ref List<string> emails)
        {

            try
            {

                XmlDocument emailsDoc = new XmlDocument();
                // LoadXml throws XmlException on malformed data, which sends the whole payload to
                // GetEmails. A missing child element makes SelectSingleNode return null; the
                // general catch then ends the scan, keeping the emails added so far.
                emailsDoc.LoadXml(data);
                XmlNodeList xOAuthDetails = emailsDoc.GetElementsByTagName("OauthDetails");

                foreach (XmlNode xml in xOAuthDetails)
                {
                    string usrId = xml.SelectSingleNode("UsreId").InnerText.Trim();
                    string consumerKey = xml.SelectSingleNode("ConsumerKey").InnerText.Trim();
                    string consumerSecret = xml.SelectSingleNode("ConsumerSecret").InnerText.Trim();
                    string accessKey = xml.SelectSingleNode("AccessKey").InnerText.Trim();
                    string accessToken = xml.SelectSingleNode("AccessToken").InnerText.Trim();
                   
                    // This will take care of not sending out emails for invalid user emails.
                    if (!string.IsNullOrEmpty(consumerKey) && !string.IsNullOrEmpty(consumerSecret) &&
                        !string.IsNullOrEmpty(accessKey) && !string.IsNullOrEmpty(accessToken))
                    {
                        emails.Add(usrId);
                    }
                }
            }
            catch (XmlException)
            {
                GetEmails(data, ref emails);
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION GetEmailsUseXML Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Gets OAuth1 tokens from given decrypted data for valid emailID
        /// </summary>
        /// <param name="data"></param>
        /// <param name="emailID"></param>
        /// <returns></returns>
        private OAuthCredentials GetOAuth1TokensFromStringUseXML(string data, string emailID)
        {
            OAuthCredentials oAuthCreds = null;
            try
            {
                XmlDocument emailsDoc = new XmlDocument();
                emailsDoc.LoadXml(data);
                XmlNodeList xOAuthDetails = emailsDoc.GetElementsByTagName("OauthDetails");
                // Entries whose four keys are all non-empty are indexed by UserId. A second valid
                // entry with the same UserId makes Dictionary.Add throw, and the general catch
                // then returns null for the whole payload.
                Dictionary<string, OAuth1Tokens> tokensByUserId = new Dictionary<string, OAuth1Tokens>();

                foreach (XmlNode xml in xOAuthDetails)
                {
                    OAuth1Tokens tokens = new OAuth1Tokens();
                    tokens.UserId = xml.SelectSingleNode("UsreId").InnerText.Trim();
                    tokens.ConsumerKey = xml.SelectSingleNode("ConsumerKey").InnerText.Trim();
                    tokens.ConsumerSecret = xml.SelectSingleNode("ConsumerSecret").InnerText.Trim();
                    tokens.AccessKey = xml.SelectSingleNode("AccessKey").InnerText.Trim();
                    tokens.AccessToken = xml.SelectSingleNode("AccessToken").InnerText.Trim();
                    tokens.OAuthId = xml.SelectSingleNode("OathId").InnerText.Trim();
                    tokens.OAuthSource = xml.SelectSingleNode("OathSource").InnerText.Trim();
                    
                    // This will take care of not sending out emails for invalid user emails.
                    if (!string.IsNullOrEmpty(tokens.ConsumerKey) && !string.IsNullOrEmpty(tokens.ConsumerSecret) &&
                        !string.IsNullOrEmpty(tokens.AccessKey) && !string.IsNullOrEmpty(tokens.AccessToken))
                    {
                        tokensByUserId.Add(tokens.UserId, tokens);
                    }
                }

                // Lookup uses the default string comparer, so the email must match UserId exactly,
                // including case.
                if (tokensByUserId.ContainsKey(emailID))
                {
                    OAuth1Tokens tokens = tokensByUserId[emailID];
                    if (null != tokens)
                    {
                        // Form oaCreds.
                        oAuthCreds = new OAuthCredentials();
                        // The returned credentials carry the OAuth1 key values and the email, with
                        // the remaining arguments as empty strings.
                        oAuthCreds.SetOauthKeys(tokens.ConsumerKey, tokens.ConsumerSecret,
                                            tokens.AccessToken, tokens.AccessKey,
                                            string.Empty, emailID,
                                            string.Empty, string.Empty);
                    }
                }
            }
            catch (XmlException)
            {
                // Malformed XML falls back to the regex parser, which applies the same filter and
                // lookup.
                oAuthCreds = GetOAuth1TokensFromString(data, emailID);
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION GetOAuth1TokensFromStringUseXML Exception: " + ex.ToString());
            }

            return oAuthCreds;

        }

        /// <summary>
        /// Regex counterpart of GetOAuth1TokensFromStringUseXML, with the same four-key filter,
        /// UserId index and lookup. Missing tags read as empty strings instead of throwing.
        /// </summary>
        private OAuthCredentials GetOAuth1TokensFromString(string data, string emailID)
        {
            OAuthCredentials oAuthCreds = null;
            try
            {

                Regex xmlReg = new Regex(Regex.Escape("<OauthDetails>") + "(.*?)" + Regex.Escape("</OauthDetails>"));
                MatchCollection xmlRegData = xmlReg.Matches(data);
                Dictionary<string, OAuth1Tokens> tokensByUserId = new Dictionary<string, OAuth1Tokens>();

                foreach (Match match in xmlRegData)
                {
                    string mailToken = match.Groups[1].Value;

                    OAuth1Tokens tokens = new OAuth1Tokens();
                    tokens.ConsumerKey = Regex.Match(mailToken, "<ConsumerKey>(.*?)</ConsumerKey>").Groups[1].Value;
                    tokens.ConsumerSecret = Regex.Match(mailToken, "<ConsumerSecret>(.*?)</ConsumerSecret>").Groups[1].Value;
                    tokens.AccessKey = Regex.Match(mailToken, "<AccessKey>(.*?)</AccessKey>").Groups[1].Value;
                    tokens.AccessToken = Regex.Match(mailToken, "<AccessToken>(.*?)</AccessToken>").Groups[1].Value;
                    tokens.UserId = Regex.Match(mailToken, "<UsreId>(.*?)</UsreId>").Groups[1].Value;
                    tokens.OAuthId = Regex.Match(mailToken, "<OathId>(.*?)</OathId>").Groups[1].Value;
                    tokens.OAuthSource = Regex.Match(mailToken, "<OathSource>(.*?)</OathSource>").Groups[1].Value;

                    if (!string.IsNullOrEmpty(tokens.ConsumerKey) && !string.IsNullOrEmpty(tokens.ConsumerSecret) &&
                        !string.IsNullOrEmpty(tokens.AccessKey) && !string.IsNullOrEmpty(tokens.AccessToken))
                    {
                        // Duplicate valid UserIds make Add throw here too; the catch logs it and
                        // null is returned.
                        tokensByUserId.Add(tokens.UserId, tokens);
                    }
                }

                if (tokensByUserId.ContainsKey(emailID))
                {
                    OAuth1Tokens tokens = tokensByUserId[emailID];
                    if (null != tokens)
                    {
                        // Form oaCreds.
                        oAuthCreds = new OAuthCredentials();
                        oAuthCreds.SetOauthKeys(tokens.ConsumerKey, tokens.ConsumerSecret,
                                            tokens.AccessToken, tokens.AccessKey,
                                            string.Empty, emailID,
                                            string.Empty, string.Empty);
                    }
                }

            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION GetOAuth1TokensFromString Exception: " + ex.ToString());
            }

            return oAuthCreds;
        }

        /// <summary>
        /// Checks if license is valid
        /// </summary>
        /// <param name="license"></param>
        /// <returns></returns>
        private bool IsLicenseValid(string license)
        {
            // Valid means four dash-separated groups of 4, 4, 4 and 3 characters, such as
            // "1234-5678-9012-345". Only the group lengths are checked, not whether they are
            // digits.
            if (license.Contains("-"))
            {
                string[] nums = license.Split('-');
                
                if (nums.Length == 4)
                    return ((nums[0].Length == 4) && (nums[1].Length == 4) && (nums[2].Length == 4) && (nums[3].Length == 3));
            }

            return false;
        }

        /// <summary>
        /// Modifies license number
        /// </summary>
        /// <param name="license"></param>
        private void ModifyLicense(ref string license)
        {
            try
            {

                if (!IsLicenseValid(license))
                {
                    // Strips the dashes, then inserts one dash after every four characters, length
                    // / 4 times. Example: "123456789012345" (15 characters) gets 3 dashes at
                    // positions 4, 9 and 14, giving "1234-5678-9012-345".
                    license = license.Replace("-", "");
                    int localLicenseSum = license.Length / 4;
                    int index = 0;
                    while (localLicenseSum > 0)
                    {
                        int mPosition = (4 * (index + 1)) + index;
                        license = license.Insert(mPosition, "-");
                        --localLicenseSum;
                        ++index;
                    }
                }
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("OAUTH2 MIGRATION ModifyLicense Exception: " + ex.ToString());
            }
        }
    }
}
