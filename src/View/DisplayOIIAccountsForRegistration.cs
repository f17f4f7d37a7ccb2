/*
 * Shows a dialog listing saved account emails for the given major version and returns the one the
 * user picks. It returns an empty string when no accounts are saved, when the user cancels or when
 * an exception is logged.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace ROAHelper.View
{
    public class DisplayOIIAccountsForRegistration
    {
        public static string ShowAccountsDisplay(int currMajorVersion)
        {
            String OIIUUsername = String.Empty;
            try
            {
                // The WebRegDisplay constructor loads the email list for currMajorVersion, so the
                // count check below sees it before the window is shown.
                WebRegDisplay webRegDisplay = new WebRegDisplay(currMajorVersion);

                WindowInteropHelper helper = new WindowInteropHelper(webRegDisplay);

                Utils.ProxyToQb proxyToQb = new ROAHelper.Utils.ProxyToQb();
                // Making the main window from ProxyToQb the owner keeps this modal dialog in front
                // of that window.
                helper.Owner = proxyToQb.GetQBMainWindow();
                webRegDisplay.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                // Only show the selection when saved accounts are present
                if (webRegDisplay.ListOIIUsers.Count > 0)
                {
                    ROAHelper.Utils.Tracking.TrackEvent(ROAHelper.Utils.TrackingConstants.TrackingCode.oAuth2_Migration_WebReg_Account_Selection_Shown, String.Empty);

                    webRegDisplay.ShowDialog();

                    // StrSelectedOIIUser holds the unmasked entry for the combo box selection, and
                    // it is read only after OK.
                    if (webRegDisplay.GetUserActon() == View.WebRegDisplay.UserAction.ACTION_OK)
                    {
                        OIIUUsername = webRegDisplay.StrSelectedOIIUser;
                    }
                }
                else
                {
                    ROAHelper.Utils.Tracking.TrackEvent(ROAHelper.Utils.TrackingConstants.TrackingCode.oAuth2_Migration_WebReg_Account_Selection_Not_Shown, String.Empty);
                }
            }
            catch (System.Exception e)
            {
                ROAHelper.Logger.TraceMessageLocal.Error("OAUTH WEBREG : Accounts Display Exception - " + e.ToString());
            }
            return OIIUUsername;
        }
    }
}
