/*
 * Window that hosts the login user control. The constructor hands the options, with the email
 * URL-encoded, to the control. Loading the window starts the widget. Closing is refused while
 * tokens are being processed, and once the state is past InitComplete it is recorded as a user
 * cancel.
 */
using ROAHelper.Model;
using ROAHelper.Utils;
using System.ComponentModel;
using System.Security.Permissions;
using System.Windows;

namespace ROAHelper.View
{
  /// <summary>
  /// Interaction logic for IUSWPFWindow.xaml
  /// </summary>
  public partial class IUSWPFWindow : Window
  {
    public IUSWPFUserControl DRATETIAUserControlInst
    {
      get
      {
            return DRATETIAUserControl;
      }
    }

    public IUSWPFWindow()
    {
      this.InitializeComponent();
    }

        public IUSWPFWindow(DRATETIAOptions options)
        {

            this.InitializeComponent();

            options.UserEmailID = System.Web.HttpUtility.UrlEncode(options.UserEmailID);

            DRATETIAUserControl.DRATETIAOptions = options;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            DRATETIAUserControlInst.LoadDRATETIAWidget();

        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The close is cancelled and a warning shown, so the window cannot shut during token
            // processing.
            if (DRATETIAUserControlInst.DRATETIAState == DRATETIAWidgetState.ProcessingTokens)
            {
                MessageBox.Show("Login in progress. Please wait for operation to finish.", "Login", MessageBoxButton.OK, MessageBoxImage.Warning);
                e.Cancel = true;
                return;
            }

            // Relies on enum ordering, so every state declared after InitComplete counts as
            // started and is marked as cancelled by the user.
            if (DRATETIAUserControlInst.DRATETIAState > DRATETIAWidgetState.InitComplete)
            {
                DRATETIAUserControlInst.DRATETIAState = DRATETIAWidgetState.UserCancelledLoginCloseWindow;
            }
        }
    }
}
