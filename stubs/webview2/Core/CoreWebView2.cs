// Stand-in for the WebView2 browser engine (Microsoft.Web.WebView2.Core), which is not rebuilt here:
// it shows nothing. After NavigateToString it reads standard input line by line and raises
// WebMessageReceived on the UI thread with each line; PostWebMessageAsJson writes one line to
// standard output. Only the members that MainForm calls are here.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; private set; }
        public CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public string ProcessFailedKind { get; set; }
        public string Reason { get; set; }
    }

    public class CoreWebView2
    {
        static readonly object Out = new object();
        readonly CoreWebView2Settings settings = new CoreWebView2Settings();

        public CoreWebView2Settings Settings { get { return settings; } }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>The page is not shown; from here on each line of standard input is a message from it.</summary>
        public void NavigateToString(string html)
        {
            SynchronizationContext ui = SynchronizationContext.Current ?? new SynchronizationContext();
            Thread reader = new Thread(delegate()
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    string json = line;
                    ui.Post(delegate { Raise(json); }, null);
                }
            });
            reader.IsBackground = true;
            reader.Start();
        }

        void Raise(string json)
        {
            EventHandler<CoreWebView2WebMessageReceivedEventArgs> h = WebMessageReceived;
            if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(json));
        }

        public void PostWebMessageAsJson(string json)
        {
            lock (Out) { Console.Out.WriteLine(json); Console.Out.Flush(); }
        }
    }
}
