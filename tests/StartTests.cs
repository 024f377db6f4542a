using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace Garrinia.Tests
{
    public class StartTests
    {
        [Fact]
        public void ResourcesExtractOnceAndThePageLoads()
        {
            MethodInfo extract = typeof(Program).GetMethod("ExtractResource", BindingFlags.NonPublic | BindingFlags.Static);
            string dest = Path.Combine(H.TempDir(), "Microsoft.Web.WebView2.Core.dll");
            foreach (string res in new[] { "garrinia.core.dll", "garrinia.winforms.dll", "garrinia.loader.dll" })
                extract.Invoke(null, new object[] { res, Path.Combine(Path.GetDirectoryName(dest), res) });

            extract.Invoke(null, new object[] { "garrinia.core.dll", dest });
            long length = new FileInfo(dest).Length;
            Assert.Equal("Microsoft.Web.WebView2.Core", AssemblyName.GetAssemblyName(dest).Name);
            File.WriteAllBytes(dest, new byte[length]);
            extract.Invoke(null, new object[] { "garrinia.core.dll", dest });
            Assert.Equal(0, File.ReadAllBytes(dest)[0]); // same length: left as it is
            File.WriteAllBytes(dest, new byte[1]);
            extract.Invoke(null, new object[] { "garrinia.core.dll", dest });
            Assert.Equal(length, new FileInfo(dest).Length);

            Assert.Contains("chrome.webview.postMessage", Program.LoadHtml());
        }

        /// <summary>
        /// The program as it starts: the page's messages come in on standard input, the gate
        /// refuses before login, and malformed messages get error replies.
        /// </summary>
        [Fact]
        public void TheProgramAnswersThePageAndClosesOnRequest()
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "ZalteVia.exe")
            {
                WorkingDirectory = Path.GetDirectoryName(typeof(Program).Assembly.Location),
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.WriteLine("{\"id\":1,\"cmd\":\"app\"}");
                p.StandardInput.WriteLine("{\"id\":2,\"cmd\":\"sysinfo\"}");
                p.StandardInput.WriteLine("no es json");
                p.StandardInput.Flush();
                Dictionary<object, Dictionary<string, object>> replies = new Dictionary<object, Dictionary<string, object>>();
                while (replies.Count < 3)
                {
                    Dictionary<string, object> r = Js.Obj(p.StandardOutput.ReadLine());
                    replies[r["id"] ?? "none"] = r;
                }
                p.StandardInput.WriteLine("{\"id\":3,\"cmd\":\"window\",\"op\":\"close\"}");
                p.StandardInput.Flush();
                Assert.True(p.WaitForExit(30000));

                Assert.Equal(true, replies[1]["ok"]);
                Assert.Equal(Hwid.Value, H.Obj(replies[1]["data"])["hwid"]);
                Assert.Equal(false, replies[2]["auth"]);
                Assert.Equal("Sesión no iniciada.", replies[2]["error"]);
                Assert.Equal("Mensaje no válido.", replies["none"]["error"]);
            }
            string log = File.ReadAllText(Path.Combine(Paths.Logs, "garrinia.log"));
            Assert.Contains("===== Inicio ZalteVia 1.0.0 =====", log);
            Assert.Contains("UI cargada (", log);
            Assert.True(File.Exists(Path.Combine(Paths.Runtime, "Microsoft.Web.WebView2.WinForms.dll")));
        }
    }
}
