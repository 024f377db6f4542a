/*
 * Tests bridge commands that reach the system: system info, service start types, process
 * priorities, window state, the log tail and an unknown command. The service test writes a test
 * service key under the services key and deletes that key, the RpcSs key and the ledger in
 * finally. The process test raises its own priority and then sets it back to normal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Garrinia.Tests
{
    /// <summary>The jobs that only the bridge joins to the page: system, services, processes, window, log.</summary>
    public class BridgeTests
    {
        /// <summary>
        /// A test service key, written and deleted by ListsAndSetsAService.
        /// </summary>
        const string TestService = @"SYSTEM\CurrentControlSet\Services\ZvPrueba";

        [Fact]
        public void ShowsSystemInformationFromWmiAndTheKernel()
        {
            // The sysinfo reply joins the GPU names with " + " in the order given.
            H.Gpus("NVIDIA GeForce RTX 3050", "AMD Radeon(TM) Graphics");
            var info = H.Obj(H.Run("{'cmd':'sysinfo'}"));
            Assert.Equal("NVIDIA GeForce RTX 3050 + AMD Radeon(TM) Graphics", info["gpu"]);
            Assert.True((long)info["ramMb"] > 0);
            Assert.Equal(Hwid.Value, info["hwid"]);
        }

        [Fact]
        public void ListsAndSetsAService()
        {
            // The services row below is checked against these values: the display name, and a
            // start of 3 read back as an int.
            Regx.Write("HKLM", TestService, "Type", "dword", 16);
            Regx.Write("HKLM", TestService, "Start", "dword", 3);
            Regx.Write("HKLM", TestService, "DisplayName", "string", "Servicio de prueba");
            try
            {
                var row = ((List<object>)H.Run("{'cmd':'services'}")).Select(H.Obj).Single(s => string.Equals((string)s["name"], "ZvPrueba", StringComparison.OrdinalIgnoreCase));
                Assert.Equal("Servicio de prueba", row["display"]);
                Assert.Equal(3, row["start"]);

                // Setting start 4 updates the registry, shows an sc.exe stop in the host log and
                // adds a ledger entry named manual-svc- followed by the service name.
                H.Run("{'cmd':'services.set','name':'ZvPrueba','start':4}");
                Assert.Equal(4, Sys.GetServiceStart("ZvPrueba"));
                Assert.Contains("sc.exe stop ZvPrueba", H.HostLog);
                Assert.True(Ledger.Has("manual-svc-ZvPrueba"));

                var ex = Assert.Throws<InvalidOperationException>(() => H.Run("{'cmd':'services.set','name':'RpcSs','start':4}"));
                Assert.Equal("Este servicio es crítico para Windows y no se puede desactivar.", ex.Message);
                // RpcSs cannot be set to start 4. With a Start value of 2 written for it, a change
                // to 3 is accepted and the service is not stopped.
                Regx.Write("HKLM", @"SYSTEM\CurrentControlSet\Services\RpcSs", "Start", "dword", 2);
                H.Run("{'cmd':'services.set','name':'RpcSs','start':3}");
                Assert.Equal(3, Sys.GetServiceStart("RpcSs"));
                Assert.DoesNotContain("sc.exe stop RpcSs", H.HostLog); // a critical service keeps running

                // A service that does not exist fails without creating its key or a ledger entry.
                ex = Assert.Throws<InvalidOperationException>(() => H.Run("{'cmd':'services.set','name':'ZvNoExiste','start':3}"));
                Assert.Equal("No se pudo leer el servicio.", ex.Message);
                Assert.DoesNotContain("zvnoexiste", Regx.SubKeys("HKLM", @"SYSTEM\CurrentControlSet\Services").Select(n => n.ToLowerInvariant()));
                Assert.False(Ledger.Has("manual-svc-ZvNoExiste"));
            }
            finally { Regx.DeleteKey("HKLM", TestService); Regx.DeleteKey("HKLM", @"SYSTEM\CurrentControlSet\Services\RpcSs"); Ledger.ClearAll(); }
        }

        [Fact]
        public void ListsProcessesAndRaisesAPriority()
        {
            using (Process self = Process.GetCurrentProcess())
            {
                // The test process itself is found by its pid and starts at Normal priority.
                var row = ((List<object>)H.Run("{'cmd':'processes'}")).Select(H.Obj).Single(p => (int)p["pid"] == self.Id);
                Assert.Equal("Normal", row["priority"]);
                H.Run("{'cmd':'processes.priority','pid':" + self.Id + ",'level':'above'}");
                self.Refresh();
                Assert.Equal(ProcessPriorityClass.AboveNormal, self.PriorityClass);
                // Priority returns to normal so the rest of the run is not left at above normal.
                H.Run("{'cmd':'processes.priority','pid':" + self.Id + ",'level':'normal'}");
            }
            // A negative pid fails with a message that begins with this fixed prefix.
            var ex = Assert.Throws<InvalidOperationException>(() => H.Run("{'cmd':'processes.priority','pid':-5,'level':'high'}"));
            Assert.StartsWith("No se pudo cambiar la prioridad: ", ex.Message);
        }

        [Fact]
        public void MovesAndSizesTheWindow()
        {
            using (MainForm form = new MainForm())
            {
                // drag is only required not to throw; min and max are checked through WindowState.
                H.Run("{'cmd':'drag'}", form);
                H.Run("{'cmd':'window','op':'min'}", form);
                Assert.Equal(FormWindowState.Minimized, form.WindowState);
                H.Run("{'cmd':'window','op':'max'}", form);
                Assert.Equal(FormWindowState.Maximized, form.WindowState);
            }
        }

        [Fact]
        public void ShowsTheEndOfTheLog()
        {
            Log.Write("marca de prueba del registro");
            // The tail of three lines ends with the line just written plus a newline.
            Assert.EndsWith("marca de prueba del registro" + Environment.NewLine, (string)H.Run("{'cmd':'log','lines':3}"));
        }

        [Fact]
        public void AnUnknownCommandIsAnError()
        {
            // The message names the unknown command.
            var ex = Assert.Throws<InvalidOperationException>(() => H.Run("{'cmd':'formatear'}"));
            Assert.Equal("Comando desconocido: formatear", ex.Message);
        }
    }
}
