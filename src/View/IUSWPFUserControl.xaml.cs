/*
 * Runs the sign-in in one of two embedded browsers and ends it at the redirect. LoadDRATETIAWidget
 * shows the WPF or the Chromium browser, as cefBrowserIsEnabled says, and sends it to the sign-in
 * page through DRATETIAHelper; every address either browser then moves to passes through
 * HandleRedirect. When that address is the OAuth2 redirect or the OAuth1 callback, HandleRedirect
 * hands a token-storing step to CompleteSignIn, which runs it behind the progress image, calls _cb
 * with OAuthCred and closes the dialog. DRATETIAOptions must be set before loading, since both
 * paths branch on its bIsOAuth2.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Intuit.Spc.Authorization;
using ROAHelper.Logger;
using ROAHelper.Model;
using ROAHelper.Utils;

namespace ROAHelper.View
{
    /// <summary>
    /// Interaction logic for IUSWPFUserControl.xaml: the sign-in page in an embedded browser, and
    /// the redirect that ends it.
    /// </summary>
    public partial class IUSWPFUserControl : UserControl
    {
        /// <summary>
        /// Static, so turning the Chromium browser off holds for every later window.
        /// </summary>
        public static bool cefBrowserIsEnabled = true;

        /// <summary>
        /// Called after the tokens are stored; the status it returns decides whether the window
        /// closes, and with no subscriber the result counts as SUCCESS.
        /// </summary>
        public event DRATETIAHelper.DelegateLoginSuccessful _cb;

        public DRATETIAOptions DRATETIAOptions { get; set; }
        public DRATETIAWidgetState DRATETIAState { get; set; }
        public DRATETIASessionHelper SessionHelper { get; set; }
        /// <summary>
        /// Starts empty; the OAuth1 path replaces it with the credentials extracted from the
        /// callback, and it is what _cb receives.
        /// </summary>
        public OAuthCredentials OAuthCred { get; set; }

        public IUSWPFUserControl()
        {
            InitializeComponent();
            DRATETIAState = DRATETIAWidgetState.NeedInitalization;
            OAuthCred = new OAuthCredentials();
            EmbBrowser.Navigating += EmbBrowser_Navigating;
            EmbBrowser.Navigated += (sender, e) => DRATETIAHelper.HideScriptErrors(EmbBrowser, true);
            // The Chromium browser is not stopped here: its redirect is noticed only once the
            // address has changed, so HandleRedirect's result is ignored, and a cleared (null)
            // address is skipped.
            EmbBrowserCef.AddressChanged += (sender, e) =>
            {
                if (e.NewValue != null)
                {
                    HandleRedirect(new Uri((string)e.NewValue));
                }
            };
        }

        /// <summary>
        /// Shows the browser in use and sends it to the sign-in page, OAuth2 or OAuth1 as the
        /// options say.
        /// </summary>
        public async void LoadDRATETIAWidget()
        {
            // Exactly one of the two browsers is visible, chosen by the static flag.
            EmbBrowser.Visibility = cefBrowserIsEnabled ? Visibility.Hidden : Visibility.Visible;
            EmbBrowserCef.Visibility = cefBrowserIsEnabled ? Visibility.Visible : Visibility.Hidden;
            // The method is async void, so a failure in any awaited step is caught here and shown
            // through HandleDRATETIAException; nothing reaches the caller.
            try
            {
                if (DRATETIAOptions.bIsOAuth2)
                {
                    // One client serves both steps: the session is fetched on it first, then the
                    // widget navigates with that same client.
                    AuthorizationClient authorizationClient = AuthorizationClientFactory.CreateAuthorizationClient(DRATETIAOptions);
                    await DRATETIAHelper.GetSessionAsynOAuth2(DRATETIAOptions, authorizationClient);
                    await DRATETIAHelper.ExecuteDRATETIAWidgetOAuth2(this, authorizationClient, DRATETIAOptions);
                }
                else
                {
                    DRATETIAHelper.ExecuteDRATETIAWidget(DRATETIAHelper.GetSessionAsyn(DRATETIAOptions), this);
                }
            }
            catch (DRATETIAException dratetiaEx)
            {
                DRATETIAHelper.HandleDRATETIAException(this, dratetiaEx);
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("LoadDRATETIAWidget Exception: " + ex.ToString());
                DRATETIAHelper.HandleDRATETIAException(this, new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorOtherException,
                    ErrorMessage = ex.Message + "\n"
                });
            }
        }

        private void EmbBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Cancelling keeps the WPF browser from loading the redirect target once
            // HandleRedirect has taken it over.
            if (e.Uri != null && HandleRedirect(e.Uri))
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Takes over the sign-in's redirect; returns true when the URL is that redirect and must
        /// not be loaded.
        /// </summary>
        private bool HandleRedirect(Uri uri)
        {
            if (DRATETIAOptions.bIsOAuth2)
            {
                if (!DRATETIAHelper.CheckTheRedirectURL(uri.AbsoluteUri))
                {
                    return false;
                }
                // The store step is passed as a delegate so CompleteSignIn can show the progress
                // image first and catch the step's failures.
                CompleteSignIn(() => new DRATETIAHelper().StoreTheTokenFromRedirectedURL(uri, this));
                return true;
            }

            // Any URL that begins with the callback, compared without regard to case, ends the
            // OAuth1 sign-in.
            if (!uri.AbsoluteUri.StartsWith(ConstAndStatics.OAUTH_CALLBACK_URL, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The callback carries the verifier among its query parameters; without one nothing is
            // exchanged.
            string verifier = HttpUtilities.ParseQueryString(uri)["oauth_verifier"];
            // Example: a callback ending in ?oauth_token=t&oauth_verifier=v gives {
            // "oauth_verifier", "v" }; with no verifier the array holds one empty string.
            string[] oauthReturns = verifier == null ? new[] { string.Empty } : new[] { "oauth_verifier", verifier };
            CompleteSignIn(() =>
            {
                // Uses the session, consumer credentials and request token kept in SessionHelper,
                // so it must be filled by the time the callback arrives; if it is not, the
                // exception is caught in CompleteSignIn.
                OAuthCred = DRATETIAHelper.ExtractVerifierAndAccessToken(oauthReturns, SessionHelper.Session,
                    SessionHelper.Credentials, SessionHelper.RequestToken, DRATETIAOptions);
                return Task.FromResult(0);
            });
            return true;
        }

        /// <summary>
        /// Stores the user's tokens behind the progress image, then hands the credentials to the
        /// caller's callback; the window stays open only when the callback asks for it.
        /// </summary>
        private async void CompleteSignIn(Func<Task> storeTokens)
        {
            // Both browsers are hidden so the page can't be used while tokens are stored.
            DRATETIAState = DRATETIAWidgetState.ProcessingTokens;
            EmbBrowser.Visibility = Visibility.Hidden;
            EmbBrowserCef.Visibility = Visibility.Hidden;
            progressGifImage.Visibility = Visibility.Visible;
            progressGifImage.StartAnimation();
            try
            {
                // Tokens are stored before the callback runs, so the callback sees the finished
                // sign-in.
                await storeTokens();
                DRATETIAStatusCode status = DRATETIAStatusCode.SUCCESS;
                if (_cb != null)
                {
                    status = _cb(this, OAuthCred);
                }
                // These two steps run only on success; after a failure the progress image keeps
                // animating and the state stays ProcessingTokens.
                progressGifImage.StopAnimation();
                DRATETIAState = DRATETIAWidgetState.NeedInitalization;
                // CallbackNoCloseWindow leaves the dialog open; any other status, error codes
                // included, sets DialogResult, which closes a window opened with ShowDialog. On a
                // window not shown that way WPF throws, which lands below as ErrorInCallback.
                if (status != DRATETIAStatusCode.CallbackNoCloseWindow)
                {
                    Window.GetWindow(this).DialogResult = true;
                }
            }
            catch (DRATETIAException dratetiaEx)
            {
                DRATETIAHelper.HandleDRATETIAException(this, dratetiaEx);
            }
            catch (Exception ex)
            {
                TraceMessageLocal.Error("CompleteSignIn Exception: " + ex.ToString());
                DRATETIAHelper.HandleDRATETIAException(this, new DRATETIAException()
                {
                    DRATETIAExceptionCode = DRATETIAStatusCode.ErrorInCallback,
                    ErrorMessage = ex.Message + "\n"
                });
            }
        }
    }
}
