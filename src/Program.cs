/*
 * Starts the application. A named mutex limits it to one running instance, and the embedded
 * WebView2 managed assemblies and native loader are copied into Paths.Runtime. Assembly resolution
 * is hooked and the native DLL search path is set before RunApp, so MainForm's WebView2 types load
 * from the extracted copies. The form reads the HTML interface from an embedded resource when it
 * needs it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Garrinia
{
    internal static class Program
    {
        const string CoreRes = "garrinia.core.dll";
        const string FormsRes = "garrinia.winforms.dll";
        const string LoaderRes = "garrinia.loader.dll";
        const string HtmlRes = "garrinia.ui.html";

        static string runtimeDir;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetDllDirectory(string lpPathName);

        [STAThread]
        static void Main(string[] args)
        {
            bool created;
            // The mutex is owned on creation; created is false when another process already holds
            // this name, and this instance then exits.
            using (var mutex = new Mutex(true, "ZalteVia.SingleInstance", out created))
            {
                if (!created)
                {
                    MessageBox.Show("ZalteVia ya está abierto.", "ZalteVia",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Paths.Ensure();
                Log.Write("===== Inicio ZalteVia " + AppInfo.Version + " =====");
                Log.Write("Windows " + Sys.OsName + " " + Sys.OsVersionLabel + " | admin=" + Sys.IsAdmin + " | hwid=" + Hwid.Value);

                try
                {
                    runtimeDir = Paths.Runtime;
                    Directory.CreateDirectory(runtimeDir);
                    // Extraction must come before the resolver hook and SetDllDirectory, since
                    // both look in runtimeDir for these files.
                    ExtractResource(CoreRes, Path.Combine(runtimeDir, "Microsoft.Web.WebView2.Core.dll"));
                    ExtractResource(FormsRes, Path.Combine(runtimeDir, "Microsoft.Web.WebView2.WinForms.dll"));
                    ExtractResource(LoaderRes, Path.Combine(runtimeDir, "WebView2Loader.dll"));

                    AppDomain.CurrentDomain.AssemblyResolve += ResolveWebView2;
                    // Adds runtimeDir to the native DLL search path so WebView2Loader.dll is found
                    // there.
                    SetDllDirectory(runtimeDir);

                    RunApp();
                }
                catch (Exception ex)
                {
                    // Any startup failure, such as a missing resource, is logged and shown with
                    // the log path instead of crashing.
                    Log.Error("Main", ex);
                    MessageBox.Show("No se pudo iniciar ZalteVia.\n\n" + ex.Message + "\n\nRevisa el log en:\n" + Path.Combine(Paths.Logs, "garrinia.log"),
                        "ZalteVia", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally { GC.KeepAlive(mutex); }
            }
        }

        /// <summary>
        /// Kept out of line so that compiling Main does not pull in MainForm and its WebView2
        /// references before the resolver is registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RunApp()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try { Application.Run(new MainForm()); }
            finally
            {
                // Always release the timer resolution request on exit.
                try { string _d; TimerRes.Set(false, out _d); } catch { }
            }
        }

        static Assembly ResolveWebView2(object sender, ResolveEventArgs e)
        {
            try
            {
                string name = new AssemblyName(e.Name).Name;
                string path = null;
                if (name == "Microsoft.Web.WebView2.Core") path = Path.Combine(runtimeDir, "Microsoft.Web.WebView2.Core.dll");
                if (name == "Microsoft.Web.WebView2.WinForms") path = Path.Combine(runtimeDir, "Microsoft.Web.WebView2.WinForms.dll");
                // Only the two WebView2 assembly names are served, and only when the extracted
                // file exists; null lets normal resolution fail for everything else.
                if (path != null && File.Exists(path)) return Assembly.LoadFrom(path);
            }
            catch (Exception ex) { Log.Error("ResolveWebView2", ex); }
            return null;
        }

        static void ExtractResource(string resourceName, string destination)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream(resourceName))
            {
                if (s == null) throw new InvalidOperationException("Recurso no encontrado: " + resourceName);
                try
                {
                    // An existing file of the same byte length is taken as current and left alone;
                    // if the check itself throws, the file is rewritten.
                    if (File.Exists(destination) && new FileInfo(destination).Length == s.Length) return;
                }
                catch { }
                // Writing to a .tmp file and then moving it into place means a partly written copy
                // never carries the final name.
                string tmp = destination + ".tmp";
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    s.CopyTo(fs);
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(tmp, destination);
            }
        }

        public static string LoadHtml()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream(HtmlRes))
            {
                // Thrown inside OnShown's try block, so it ends up in that method's error dialog.
                if (s == null) throw new InvalidOperationException("La interfaz no está disponible (garrinia.ui.html).");
                using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
            }
        }
    }
}
