// Plain stand-in for CefSharp's WPF browser control (CefSharp.Wpf.ChromiumWebBrowser). A renderer is
// not rebuilt here: the control draws nothing and only keeps the address it is sent to, with the
// change notice that ROAHelper's sign-in control listens to.
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control
    {
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(
            "Address", typeof(string), typeof(ChromiumWebBrowser),
            new PropertyMetadata(null, (d, e) => ((ChromiumWebBrowser)d).AddressChanged?.Invoke(d, e)));

        /// <summary>
        /// Raised when the browser is sent to another address.
        /// </summary>
        public event DependencyPropertyChangedEventHandler AddressChanged;

        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }
    }
}
