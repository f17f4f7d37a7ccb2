using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
namespace ROAHelper.View
{
    /// <summary>
    /// Interaction logic for WebRegDisplay.xaml
    /// </summary>
    public partial class WebRegDisplay : Window
    {
        /// <summary>
        /// Only OK marks a chosen account; every other way of closing counts as cancel.
        /// </summary>
        public enum UserAction
        {
            ACTION_OK,
            ACTION_CANCEL
        }
        /// <summary>
        /// Starts as cancel, so closing by the title bar reads as cancel.
        /// </summary>
        UserAction m_eUserAction = UserAction.ACTION_CANCEL;
        private List<string> m_listOIIUsers;
        /// <summary>
        /// Static, so it is shared by every instance of this window; the Closing handler always
        /// resets it to false.
        /// </summary>
        private static bool bIsClosing = false;
        private string m_strSelectedOIIUser = String.Empty;
        public List<String> ListOIIUsers
        {
            get
            {
                return m_listOIIUsers;
            }
            set
            {
                m_listOIIUsers = value;
            }
        }
        public String StrSelectedOIIUser
        {
            get
            {
                return m_strSelectedOIIUser;
            }
            set
            {
                m_strSelectedOIIUser = value;
            }
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="currMajorVersion"></param>
        public WebRegDisplay(int currMajorVersion)
        {
            InitializeComponent();
            int emailCount = 0;
            // A null array makes the List constructor throw; ShowAccountsDisplay catches it and
            // returns an empty name.
            string[] arrayStrings = ROAHelper.Utils.MigrateDatFile.GetAllEmails(currMajorVersion, ref emailCount);
            ListOIIUsers = new List<String>(arrayStrings);
        }
        /// <summary>
        /// Outside code to get the used action
        /// </summary>
        /// <returns></returns>
        public UserAction GetUserActon()
        {
            return m_eUserAction;
        }

        /// <summary>
        /// Internally user action will be set based on which option user selects
        /// </summary>
        /// <param name="eAction"></param>
        private void SetUserAction(UserAction eAction)
        {
            m_eUserAction = eAction;
        }
        /// <summary>
        /// Common function to close the window
        /// </summary>
        private void CloseAccountSelectionWindow()
        {
            // Set before Close so the Closing handler can tell a button close from a title-bar
            // close.
            bIsClosing = true;
            this.Close();
        }
        /// <summary>
        /// When user selects which Account to proceed with
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_OK_Click(object sender, RoutedEventArgs e)
        {
            ROAHelper.Utils.Tracking.TrackEvent(ROAHelper.Utils.TrackingConstants.TrackingCode.oAuth2_Migration_WebReg_SelectedAccount, String.Empty);
            SetUserAction(UserAction.ACTION_OK);
            CloseAccountSelectionWindow();
        }

        /// <summary>
        /// If user clicks cancel, then the result is cancel.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            ROAHelper.Utils.Tracking.TrackEvent(ROAHelper.Utils.TrackingConstants.TrackingCode.oAuth2_Migration_WebReg_ChooseOtherAccount, String.Empty);
            SetUserAction(UserAction.ACTION_CANCEL);
            CloseAccountSelectionWindow();
        }

        /// <summary>
        /// Track that this window was closed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AccountWindow_Closing(object sender, CancelEventArgs e)
        {
            if (bIsClosing == false)
            {
                // Reached only when the window was closed without OK or Cancel.
                ROAHelper.Utils.Tracking.TrackEvent(ROAHelper.Utils.TrackingConstants.TrackingCode.oAuth2_Migration_WebReg_Cancelled, String.Empty);
            }
            // Reset so the next window starts out treating a close as a title-bar close.
            bIsClosing = false;
        }

        /// <summary>
        /// Mask the string to replace every alternate character with *
        /// except the '.'
        /// </summary>
        /// <param name="oiiUser"></param>
        /// <returns></returns>
        private string MaskString(string oiiUser)
        {
            // Masks only the part before '@', at odd positions, so the first character always
            // stays visible.
            string retString = string.Empty;
            try
            {
                char[] separator = { '@' };
                string[] arrayStrings = oiiUser.Split(separator);
                if (arrayStrings.Length > 0)
                {
                    string usernameString = arrayStrings[0];
                    if (!String.IsNullOrEmpty(usernameString))
                    {
                        StringBuilder maskStringBuilder = new StringBuilder(usernameString);
                        // Example: "a.bcd" becomes "a.b*d"; position 1 is '.', so it is kept, and
                        // position 3 is masked.
                        for (int usernameCIter = 1; usernameCIter < usernameString.Length; usernameCIter = usernameCIter + 2)
                        {
                            // If the character is not a . then mask it
                            if (maskStringBuilder[usernameCIter].CompareTo('.') != 0)
                            {
                                maskStringBuilder[usernameCIter] = '*';
                            }
                        }
                        usernameString = maskStringBuilder.ToString();
                    }

                    string domainString = string.Empty;
                    // The domain is kept only for exactly one '@'; "a@b@c" shows as "a" alone.
                    if (arrayStrings.Length == 2)
                    {
                        // Add the @domain.com
                        domainString = "@" + arrayStrings[1];
                    }
                    // An empty user part still keeps the domain: "@x.com" stays "@x.com".
                    retString = usernameString + domainString;
                }
            }
            catch(Exception e)
            {
                // A null address throws on Split and yields an empty string here.
                ROAHelper.Logger.TraceMessageLocal.Error("OAUTH WEBREG : Masking Exception - " + e.ToString());
            }

            return retString;
        }

        /// <summary>
        /// Once the window is loaded, show all accounts by masking the string
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Accounts_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Process the OII User to mask them before showing them on the window
                List<String> maskedOIIUsers = ListOIIUsers.Select(x => MaskString(x)).ToList();

                ComboBox accounts = sender as ComboBox;
                accounts.ItemsSource = maskedOIIUsers;
                // Setting the index also raises SelectionChanged; the next line sets the selection
                // either way.
                accounts.SelectedIndex = 0;
                // An empty list throws here and is logged, leaving the selection empty.
                StrSelectedOIIUser = ListOIIUsers[accounts.SelectedIndex];
            }
            catch (Exception exp)
            {
                ROAHelper.Logger.TraceMessageLocal.Error("OAUTH WEBREG : Accounts Loading Exception - " + exp.ToString());
            }
        }

        /// <summary>
        /// Keep track of which string has been selected by the user
        /// We can use the order to retrieve the OII UserID from the main List
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Account_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox accounts = sender as ComboBox;
                // Store the exact ITEM
                StrSelectedOIIUser = ListOIIUsers[accounts.SelectedIndex];
            }
            catch (Exception exp)
            {
                ROAHelper.Logger.TraceMessageLocal.Error("OAUTH WEBREG : Accounts Selection Exception - " + exp.ToString());
            }
        }
    }
}
