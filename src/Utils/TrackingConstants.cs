using System;

namespace ROAHelper.Utils
{
    public class TrackingConstants
    {
        /*Naming convention for OAuth2, OAuth1 and other oauth scenarios
		 * OAuth2prefix_<FlowName>_<Action>
		 * <FlowName>_<Action>
		 * Append '_<string>' to identify callers or specific action in the method called from multiple places */


		public enum TrackingCode : ulong
        {
            /// <summary>
            /// The explicit numbers identify each code. Renumbering or reusing one changes the
            /// meaning of any stored or logged value, so append new codes at the end.
            /// </summary>
            oAuth2_SignIn_Success = 1,
            oAuth2_Migration_WebReg_Success = 2,
            oAuth2_Migration_WebReg_Fail = 3,
            oAuth2_Migration_FileOpen_Success = 4,
            oAuth2_Migration_FileOpen_Fail = 5,
            oAuth2_Migration_FileOpen_NoOAuth1Tokens = 6,
            oAuth2_Migration_WebReg_NoOAuth1Tokens = 7,
            oAuth2_Migration_WebReg_SelectedAccount = 8, //Existing QBES account
            oAuth2_Migration_WebReg_ChooseOtherAccount = 9, //New QBES account
            oAuth2_Migration_WebReg_Cancelled = 10, //This is when ctrl-v OR copy/paste happens on reg URLs
            oAuth2_Migration_WebReg_Account_Selection_Shown = 11,
            oAuth2_Migration_WebReg_Account_Selection_Not_Shown = 12,
        }

        public TrackingConstants()
        {
        }



    }
}
