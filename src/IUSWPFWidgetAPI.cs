/*
 * Opens the login widget window modally over the QB main window and turns the outcome into a
 * status code. A normal close returns SUCCESS, a DRATETIAException returns its own code, and any
 * other exception returns ErrorOtherException.
 */
using ROAHelper.Model;
using ROAHelper.Utils;
using ROAHelper.View;
using System;
using System.Windows.Interop;

namespace ROAHelper
{
    public class IUSWPFWidgetAPI
    {
        public static DRATETIAStatusCode ExecuteDRATETIAWorkflowWindow(ROAHelper.Model.DRATETIAOptions options, DRATETIAHelper.DelegateLoginSuccessful callback, bool isCefdisabled=false)
        {
            DRATETIAStatusCode ret = DRATETIAStatusCode.SUCCESS;

            try
            {
                // The static flag is only ever cleared here, so once disabled the browser stays
                // disabled for later calls in the process.
                if (isCefdisabled)
                {
                    IUSWPFUserControl.cefBrowserIsEnabled = false;
                }

                if (options == null)
                {
                    options = new DRATETIAOptions(String.Empty, false, null);
                }

                IUSWPFWindow IUSWPFWindowInst = new IUSWPFWindow(options);

                WindowInteropHelper wih = new WindowInteropHelper(IUSWPFWindowInst);
                // Setting the owner handle keeps the dialog on top of the QB main window.
                wih.Owner = DRATETIAHelper.ProxyToQbInst.GetQBMainWindow();

                // The callback is attached before ShowDialog, which blocks until the window
                // closes.
                IUSWPFWindowInst.DRATETIAUserControlInst._cb += callback;

               IUSWPFWindowInst.ShowDialog();
            }
            catch (DRATETIAException e)
            {
                ret = e.DRATETIAExceptionCode;
                return ret;
            }
            catch (Exception)
            {
                ret = DRATETIAStatusCode.ErrorOtherException;
                return ret;
            }
            return ret;
        }
    }
}
