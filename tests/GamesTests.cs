using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Garrinia.Tests
{
    /// <summary>Games found in a Steam library made in a temporary folder, with SteamPath pointing at it.</summary>
    public class GamesTests : IDisposable
    {
        const string CpuKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
        readonly string steam = Path.Combine(H.TempDir(), "Steam");

        public GamesTests()
        {
            Manifest("730", "Counter-Strike 2", "Counter-Strike Global Offensive", @"game/cs2.exe");
            Manifest("620", "Portal 2", "Portal 2", null);
            Manifest("999001", "Tom Clancy's Rainbow Six® Siege X", "Siege", null);
            Manifest("999002", "Rust(TM)", "Rust", null);
            Manifest("228980", "Steamworks Common Redistributables", "Steamworks Shared", null);
            Manifest("999003", "Wallpaper Engine", "wallpaper_engine", null);
            Regx.Write("HKCU", @"Software\Valve\Steam", "SteamPath", "string", steam);
            Regx.Write("HKLM", CpuKey, "ProcessorNameString", "string", "AMD Ryzen 5 5600G with Radeon Graphics");
            H.Gpus("NVIDIA GeForce RTX 3050");
        }

        public void Dispose() { Regx.DeleteValue("HKLM", CpuKey, "ProcessorNameString"); }

        void Manifest(string appId, string name, string folder, string exe)
        {
            string apps = Path.Combine(steam, "steamapps");
            Directory.CreateDirectory(Path.Combine(apps, "common", folder));
            if (exe != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(apps, "common", folder, exe)));
                File.WriteAllText(Path.Combine(apps, "common", folder, exe), "MZ");
            }
            File.WriteAllText(Path.Combine(apps, "appmanifest_" + appId + ".acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"" + appId + "\"\n\t\"name\"\t\t\"" + name + "\"\n\t\"installdir\"\t\t\"" + folder +
                "\"\n\t\"SizeOnDisk\"\t\t\"1610612736\"\n}\n");
        }

        static Dictionary<string, Dictionary<string, object>> List()
        {
            var data = H.Obj(H.Run("{'cmd':'games','force':true}"));
            return ((List<object>)data["items"]).Select(H.Obj).ToDictionary(g => (string)g["id"]);
        }

        [Fact]
        public void ListsInstalledGamesWithFpsEstimates()
        {
            var games = List();
            Assert.Equal("Counter-Strike 2", games["cs2"]["name"]);
            Assert.Equal("285–385 FPS", games["cs2"]["fpsLabel"]); // the reference hardware
            Assert.Equal("1.5 GB", games["cs2"]["size"]);
            Assert.EndsWith("cs2.exe", (string)games["cs2"]["exe"]);
            Assert.Equal("Portal 2", games["steam-620"]["name"]);
            Assert.True((int)games["steam-620"]["fpsHigh"] > (int)games["steam-620"]["fpsLow"]);
        }

        [Fact]
        public void DetectionMatchesCatalogNamesAndDropsSteamTools()
        {
            var games = List();
            Assert.Equal("Rust", games["rust"]["name"]);             // "(TM)" stripped
            Assert.Equal("Rainbow Six Siege", games["r6"]["name"]);  // alias inside a longer title
            Assert.False(games.ContainsKey("steam-228980"));          // a tool's app id
            Assert.False(games.ContainsKey("steam-999003"));          // a tool's name
            Assert.Equal(4, games.Count);
        }

        [Fact]
        public void ShowsAndExportsAGamePreset()
        {
            List();
            var preset = H.Obj(H.Obj(H.Run("{'id':8,'cmd':'games.preset','game':'cs2'}"))["preset"]);
            Assert.Equal("CS2 · Máximo FPS competitivo", preset["profile"]);
            Assert.Equal(3, preset["tier"]);
            Assert.Contains(((List<object>)preset["settings"]).Select(H.Obj), r => (string)r["name"] == "NVIDIA Reflex");

            string file = (string)H.Run("{'id':8,'cmd':'games.export','game':'cs2'}");
            Assert.Equal(Path.Combine(Paths.Root, "juegos", "cs2.txt"), file);
            Assert.Contains("ZalteVia · Preset de Counter-Strike 2", File.ReadAllText(file));
        }

        [Fact]
        public void SetsTheHighPerformanceGpuForAGame()
        {
            var games = List();
            string exe = (string)games["cs2"]["exe"];
            Assert.Equal("Alto rendimiento aplicado a cs2.exe", H.Run("{'id':8,'cmd':'games.gpu','game':'cs2'}"));
            Assert.Equal("GpuPreference=2;", Regx.Read("HKCU", @"Software\Microsoft\DirectX\UserGpuPreferences", exe).Value);
            Assert.StartsWith("No se encontró el ejecutable", (string)H.Run("{'id':8,'cmd':'games.gpu','game':'rust'}"));
        }

        [Fact]
        public void OpensAGameFolder()
        {
            var games = List();
            H.Run("{'id':8,'cmd':'games.folder','game':'steam-620','kind':'game'}");
            H.AssertLogged("explorer.exe " + games["steam-620"]["path"]);
        }

        [Fact]
        public void AnUnknownGameIsReported()
        {
            var ex = Assert.Throws<InvalidOperationException>(() => H.Run("{'id':8,'cmd':'games.preset','game':'nada'}"));
            Assert.Equal("Juego no encontrado: nada", ex.Message);
        }

        /// <summary>The survival preset's resolution scale, which drops below tier 2.</summary>
        static string Scale()
        {
            List();
            var rows = (List<object>)H.Obj(H.Obj(H.Run("{'id':8,'cmd':'games.preset','game':'rust'}"))["preset"])["settings"];
            return (string)rows.Select(H.Obj).First(r => (string)r["name"] == "Escala de resolución")["value"];
        }

        [Fact]
        public void HardwareTiersFollowTheScores()
        {
            Assert.Equal("100%", Scale());
            HardwareProfile hw = HardwareProfile.Detect();
            Assert.Equal(new[] { 78, 52, 3 }, new[] { hw.CpuScore, hw.GpuScore, hw.Tier });
            Assert.StartsWith("AMD Ryzen 5 5600G with Radeon Graphics + NVIDIA GeForce RTX 3050 + ", hw.Summary);

            Regx.Write("HKLM", CpuKey, "ProcessorNameString", "string", "Intel(R) Celeron(R) N4020 CPU @ 1.10GHz");
            H.Gpus("Intel(R) UHD Graphics 600");
            Assert.Equal(1, HardwareProfile.Detect().Tier);
            Assert.Equal("85%", Scale());

            Regx.Write("HKLM", CpuKey, "ProcessorNameString", "string", "AMD Ryzen 9 7950X 16-Core Processor");
            H.Gpus("NVIDIA GeForce RTX 4090", "AMD Radeon(TM) Graphics");
            hw = HardwareProfile.Detect();
            Assert.Equal(new[] { 95, 100, 4 }, new[] { hw.CpuScore, hw.GpuScore, hw.Tier });
        }
    }
}
