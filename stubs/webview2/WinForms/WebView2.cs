// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms): an empty control
// that hands out the stand-in CoreWebView2. Only the members that MainForm calls are here.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.FromResult(0);
        }
    }
}
