// Stand-in for CefSharp's WinForms browser control, which is not served here and needs a
// Chromium renderer that cannot be had. It has only what Form1 calls and shows the address it
// was asked to load as text.
using System.Drawing;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Label
    {
        public ChromiumWebBrowser(string address)
        {
            BackColor = Color.White;
            ForeColor = Color.Black;
            TextAlign = ContentAlignment.MiddleCenter;
            Address = address;
        }

        public string Address
        {
            get { return Text; }
            set { Text = value; }
        }
    }
}

namespace CefSharp
{
    using CefSharp.WinForms;

    public static class WebBrowserExtensions
    {
        public static void Load(this ChromiumWebBrowser browser, string url)
        {
            browser.Address = url;
        }
    }
}
