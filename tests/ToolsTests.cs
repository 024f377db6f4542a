using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Garrinia.Tests
{
    /// <summary>The tools, with the stand-ins for WMI and for the Windows programs they start.</summary>
    public class ToolsTests
    {
        /// <summary>A module ahead of the stand-in's on PSModulePath whose cmdlets fail as Windows' can.</summary>
        static void WithFailingCmdlets(Action test)
        {
            string modules = H.TempDir();
            Directory.CreateDirectory(Path.Combine(modules, "Failing"));
            File.WriteAllText(Path.Combine(modules, "Failing", "Failing.psm1"),
                "function Enable-ComputerRestore { [CmdletBinding()] param($Drive) }\n" +
                "function Checkpoint-Computer { [CmdletBinding()] param($Description, $RestorePointType) throw 'Proteccion del sistema desactivada' }\n" +
                "function Add-MpPreference { [CmdletBinding()] param($ExclusionPath) throw 'Acceso denegado' }\n");
            Environment.SetEnvironmentVariable("PSModulePath", modules);
            try { test(); }
            finally { Environment.SetEnvironmentVariable("PSModulePath", null); }
        }

        [Fact]
        public void CreatesARestorePoint()
        {
            Assert.Equal("Punto de restauración creado correctamente.", H.Run("{'cmd':'tools.restorePoint'}"));
            Assert.Contains("Checkpoint-Computer -Description ZalteVia - antes de optimizar -RestorePointType MODIFY_SETTINGS", H.HostLog);
            WithFailingCmdlets(() => Assert.Equal("No se pudo crear el punto de restauración. Proteccion del sistema desactivada", Tools.RestorePoint()));
        }

        [Fact]
        public void ExcludesAFolderFromTheAntivirus()
        {
            string folder = H.TempDir();
            Assert.Equal("Carpeta excluida del antivirus: " + folder, Tools.DefenderExclusion(folder));
            Assert.Contains("Add-MpPreference -ExclusionPath " + folder, H.HostLog);
            Assert.Equal("Selecciona una carpeta válida.", Tools.DefenderExclusion(""));
            WithFailingCmdlets(() => Assert.Equal("Windows Defender bloqueó el cambio (Protección contra alteraciones).", Tools.DefenderExclusion(folder)));
        }

        [Fact]
        public void CleansTheTempFolder()
        {
            string temp = Path.GetTempPath();
            Assert.StartsWith(Environment.GetEnvironmentVariable("HOME"), temp); // never the machine's own
            Directory.CreateDirectory(Path.Combine(temp, "sub"));
            File.WriteAllBytes(Path.Combine(temp, "sub", "basura.tmp"), new byte[2 * 1048576]);
            string unreadable = Directory.CreateDirectory(Path.Combine(temp, "ajena")).FullName;
            H.Chmod(unreadable, 0);
            Dictionary<string, object> result;
            try { result = H.Obj(H.AsAPlainUser(() => H.Run("{'cmd':'tools.cleanTemp'}"))); }
            finally { H.Chmod(unreadable, 0x1ed); }
            Assert.False(File.Exists(Path.Combine(temp, "sub", "basura.tmp")));
            Assert.True((double)result["mb"] >= 2.0);
            Assert.Contains("Clear-RecycleBin -Force:True", H.HostLog);
        }

        static List<Dictionary<string, object>> Adapters()
        {
            return ((object[])Js.Obj(File.ReadAllText(H.WmiFile))["Win32_NetworkAdapterConfiguration"]).Select(H.Obj).ToList();
        }

        [Fact]
        public void ChangesTheDnsOfEnabledAdapters()
        {
            H.Gpus();
            var result = H.Obj(H.Run("{'cmd':'tools.dns','mode':'cloudflare'}"));
            Assert.Equal(2, result["changed"]);
            var nics = Adapters();
            Assert.Equal(new object[] { "1.1.1.1", "1.0.0.1" }, nics[0]["DNSServerSearchOrder"]);
            Assert.Equal(nics[0]["DNSServerSearchOrder"], nics[1]["DNSServerSearchOrder"]);
            Assert.Null(nics[2]["DNSServerSearchOrder"]);

            Assert.Equal(2, H.Obj(H.Run("{'cmd':'tools.dns','mode':'auto'}"))["changed"]);
            Assert.Null(Adapters()[0]["DNSServerSearchOrder"]);
        }

        [Fact]
        public void StartsTheWindowsPrograms()
        {
            Assert.Equal("Caché DNS vaciada.", H.Run("{'cmd':'tools.flushDns'}"));
            Assert.Contains("ipconfig.exe /flushdns", H.HostLog);
            H.Run("{'cmd':'tools.reboot','seconds':30}");
            Assert.Contains("shutdown.exe /r /t 30 /c ZalteVia: reiniciando para aplicar los cambios", H.HostLog);
            H.Run("{'cmd':'tools.afterburner'}");
            Assert.Contains("cmd.exe /c start  msi afterburner", H.HostLog);
            H.Run("{'cmd':'tools.openFolder','which':'logs'}");
            H.AssertLogged("explorer.exe " + Paths.Logs);
        }
    }
}
