/*
 * Hosts the HTML interface in a borderless window. A WebView2 fills the form, the page comes from
 * Program.LoadHtml once the form is shown, and every message the page posts goes to Bridge.Handle.
 * The public helpers are what the bridge calls back into. Each one that touches the window,
 * dialogs or clipboard first moves onto the UI thread, using Invoke when a value must be returned
 * and BeginInvoke otherwise. The ready flag gates outgoing messages between initialization and
 * closing, and the window procedure supplies the resize edges and maximized bounds a frameless
 * form lacks.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Garrinia
{
    public class MainForm : Form
    {
        const int WM_NCHITTEST = 0x84;
        const int WM_GETMINMAXINFO = 0x24;

        WebView2 web;
        /// <summary>
        /// Written on the UI thread but read by Post, which may run on other threads, hence
        /// volatile.
        /// </summary>
        volatile bool ready;
        bool closingForReal;

        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public MainForm()
        {
            Text = "ZalteVia";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(5, 7, 10);
            Padding = new Padding(6);                                    // resize grip ring (frameless)
            DoubleBuffered = true;
            KeyPreview = true;
            MinimumSize = new Size(1000, 660);
            AutoScaleMode = AutoScaleMode.None;

            // Size relative to the usable screen area (never covering the taskbar)
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Fits the window 60px inside the work area, capped at 1240x830; if that falls below
            // the minimum size it grows back to 1000x660 or the full work area. For a 700px-high
            // work area, h starts at 640, then becomes 660.
            int w = Math.Min(1240, wa.Width - 60), h = Math.Min(830, wa.Height - 60);
            if (w < 1000) w = Math.Min(1000, wa.Width);
            if (h < 660) h = Math.Min(660, wa.Height);
            ClientSize = new Size(w, h);

            web = new WebView2();
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.FromArgb(5, 7, 10);
            Controls.Add(web);

            Shown += OnShown;
            FormClosing += (s, e) =>
            {
                // Clearing ready first makes later Post calls return early while the form is torn
                // down.
                ready = false;
                if (!closingForReal) closingForReal = true;
                // Same TimerRes.Set(false) call as RunApp's finally, so it also runs when the
                // window closes; errors are ignored.
                try { string d; TimerRes.Set(false, out d); } catch { }
            };
        }

        async void OnShown(object sender, EventArgs e)
        {
            try
            {
                // Uses Paths.WebData as the user data folder; both awaits must finish before
                // CoreWebView2 is non-null.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Paths.WebData, null);
                await web.EnsureCoreWebView2Async(env);
                var core = web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;                // hardening
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.IsSwipeNavigationEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.Settings.AreDefaultScriptDialogsEnabled = false;
                core.Settings.IsBuiltInErrorPageEnabled = false;
                core.WebMessageReceived += OnWebMessage;
                core.ProcessFailed += (s, args) => Log.Write("WebView2 ProcessFailed: " + args.ProcessFailedKind + " " + args.Reason);
                string html = Program.LoadHtml();
                core.NavigateToString(html);                              // self-contained UI, no network origin
                // Set only after navigation starts, so Post drops any message sent before the page
                // exists.
                ready = true;
                Log.Write("UI cargada (" + html.Length + " bytes)");
            }
            catch (Exception ex)
            {
                // Because this handler is async void, failures must be caught here; any error,
                // including a missing UI resource, is reported and the form closes.
                Log.Error("WebView2 init", ex);
                MessageBox.Show("No se pudo iniciar el motor de interfaz (WebView2).\n\n" + ex.Message +
                    "\n\nInstala el runtime de WebView2 (Evergreen) desde la página oficial de Microsoft y vuelve a intentarlo.",
                    "ZalteVia", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json = e.WebMessageAsJson;
            Bridge.Handle(this, json);
        }

        // ---------------- helpers used by the bridge ----------------

        public void Post(string json)
        {
            try
            {
                // These checks run before the thread hop and again on the UI thread after
                // BeginInvoke re-enters, so a form closed in between is skipped.
                if (!ready || web == null || IsDisposed || !IsHandleCreated) return;
                if (InvokeRequired) { BeginInvoke((Action<string>)Post, json); return; }
                var core = web.CoreWebView2;
                if (core != null) core.PostWebMessageAsJson(json);
            }
            catch (Exception ex) { Log.Error("Post", ex); }
        }

        public string PickFolder()
        {
            // Invoke blocks the calling thread until the dialog closes, then returns the chosen
            // path or an empty string when cancelled.
            if (InvokeRequired) return (string)Invoke(new Func<string>(PickFolder));
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Selecciona la carpeta del juego";
                dlg.ShowNewFolderButton = false;
                try { dlg.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); } catch { }
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : "";
            }
        }

        public string PickExe()
        {
            if (InvokeRequired) return (string)Invoke(new Func<string>(PickExe));
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Selecciona el ejecutable del juego";
                dlg.Filter = "Ejecutables (*.exe)|*.exe|Todos los archivos (*.*)|*.*";
                dlg.CheckFileExists = true;
                dlg.Multiselect = false;
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : "";
            }
        }

        public void CopyText(string text)
        {
            if (InvokeRequired) { BeginInvoke((Action<string>)CopyText, text); return; }
            // A null argument is copied as an empty string; clipboard failures are only logged.
            try { Clipboard.SetText(text ?? ""); } catch (Exception ex) { Log.Error("Clipboard", ex); }
        }

        public string GetClipboardText()
        {
            if (InvokeRequired) return (string)Invoke(new Func<string>(GetClipboardText));
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
            catch (Exception ex) { Log.Error("Clipboard.Get", ex); return ""; }
        }

        public void DoDrag()
        {
            if (InvokeRequired) { BeginInvoke((Action)DoDrag); return; }
            // Releasing mouse capture and sending WM_NCLBUTTONDOWN (0xA1) with HTCAPTION (2) makes
            // Windows start a move as if the title bar were dragged.
            try { ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero); } catch { }
        }

        public void WindowAction(string op)
        {
            if (InvokeRequired) { BeginInvoke((Action<string>)WindowAction, op); return; }
            try
            {
                // Recognised ops are min, max (toggling maximize) and close; anything else does
                // nothing.
                if (op == "min") WindowState = FormWindowState.Minimized;
                else if (op == "max")
                {
                    if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
                    else
                    {
                        MaximizedBounds = Screen.FromControl(this).WorkingArea;   // never cover the taskbar
                        WindowState = FormWindowState.Maximized;
                    }
                }
                else if (op == "close") Close();
            }
            catch (Exception ex) { Log.Error("WindowAction", ex); }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Maximized: flush windows use 0 padding so content reaches the work-area edges.
            Padding = WindowState == FormWindowState.Maximized ? new Padding(0) : new Padding(6);
        }

        protected override void WndProc(ref Message m)
        {
            // Runs before the base handler so that the bounds Windows reads for maximizing are the
            // current screen's work area.
            if (m.Msg == WM_GETMINMAXINFO)
            {
                // Keep flush maximization above the taskbar on multi-monitor / high-DPI setups.
                try { MaximizedBounds = Screen.FromControl(this).WorkingArea; } catch { }
            }
            if (m.Msg == WM_NCHITTEST && WindowState != FormWindowState.Maximized)
            {
                // The default hit test runs first; only a result of HTCLIENT (1) is rewritten into
                // a resize code.
                base.WndProc(ref m);
                if ((int)m.Result == 1)
                {
                    int lp = m.LParam.ToInt32();
                    // LParam carries screen coordinates as two signed 16-bit halves; the short
                    // casts keep negative values on monitors left of or above the primary one.
                    int x = (short)(lp & 0xFFFF), y = (short)((lp >> 16) & 0xFFFF);
                    Point p = PointToClient(new Point(x, y));
                    const int b = 7;                                      // resize grip band (client px)
                    bool L = p.X <= b, R = p.X >= ClientSize.Width - b, T = p.Y <= b, B = p.Y >= ClientSize.Height - b;
                    // Corners are tested before edges so a point in both bands resizes diagonally.
                    // For a 1240px-wide client, p.X = 1235 is at least 1233, so R is true, and
                    // with p.Y = 3 the result is 14, HTTOPRIGHT.
                    if (T && L) m.Result = (IntPtr)13;
                    else if (T && R) m.Result = (IntPtr)14;
                    else if (B && L) m.Result = (IntPtr)16;
                    else if (B && R) m.Result = (IntPtr)17;
                    else if (L) m.Result = (IntPtr)10;
                    else if (R) m.Result = (IntPtr)11;
                    else if (T) m.Result = (IntPtr)12;
                    else if (B) m.Result = (IntPtr)15;
                }
                // Returning here skips the second base call below; when maximized the message
                // falls through and gets no resize edges.
                return;
            }
            base.WndProc(ref m);
        }
    }
}
