/*
 * Finds installed games by reading launcher manifests, Steam library files and the Windows
 * uninstall registry, and matches them against a fixed catalog. It estimates an FPS range for each
 * game from a hardware profile and builds text presets that can be shown, exported to a file, or
 * used to open folders and set GPU preference. List runs four detectors in a fixed order that
 * share one id set, so the first detector to claim a game keeps it. It then sorts the result and
 * caches both the raw items and a UI dictionary. Preset, Export, ApplyGpuPreference and OpenFolder
 * look games up in that item cache and scan first if no scan has run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Garrinia
{
    /// <summary>
    /// Detecta juegos instalados (Steam, Epic, Riot, Battle.net, EA y instalaciones directas),
    /// calcula un rango de FPS estimado según CPU/GPU/RAM y genera presets de texto y
    /// archivos de configuración cuando el juego lo permite.
    /// </summary>
    static class Games
    {
        /// <summary>
        /// Single lock taken by List, ClearCache, Preset, Export, ApplyGpuPreference and
        /// OpenFolder, so scans, preset building and exports never overlap. C# locks are reentrant,
        /// which lets FindItem call List while one of the other entry points already holds this
        /// lock.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// UI-shaped result of the last scan. List returns this same dictionary instance to every
        /// caller until it expires after 20 seconds or ClearCache drops it.
        /// </summary>
        static Dictionary<string, object> listCache;
        /// <summary>
        /// Time the last scan finished. MinValue makes the cache count as expired before the first
        /// scan and again after ClearCache.
        /// </summary>
        static DateTime listCacheAt = DateTime.MinValue;

        /// <summary>
        /// One in-game setting: a label, a recommended value and a short reason. Name is the key
        /// Set uses to find and overwrite a row, compared exactly and case-sensitively, so a label
        /// that differs by one character adds a new row instead.
        /// </summary>
        sealed class PresetRow
        {
            public string Name, Value, Why;
        }

        /// <summary>
        /// Mutable preset being assembled. A genre builder fills it, Customize overrides parts of
        /// it per game, and BuildPreset appends the shared rows and notes. The initial values below
        /// are what remains when no builder sets a field.
        /// </summary>
        sealed class PresetData
        {
            public string Profile = "Máximo FPS";
            public string Resolution = "1920×1080";
            public string Display = "Pantalla completa";
            public List<PresetRow> Rows = new List<PresetRow>();
            public List<string> Notes = new List<string>();
            /// <summary>
            /// Stays empty for every game except those whose Customize case sets it; an empty value
            /// makes Export skip the launch section.
            /// </summary>
            public string Launch = "";
            /// <summary>
            /// Overwritten by BuildPreset with the item's CfgPath, so its initial value never
            /// reaches the UI or the export.
            /// </summary>
            public string ConfigPath = "";
            /// <summary>
            /// Only the Minecraft case fills this; when it is empty Export writes no configuration
            /// section.
            /// </summary>
            public string ConfigText = "";
        }

        /// <summary>
        /// Known games. Id keys duplicate detection, the Customize switch and export file names.
        /// AppId is matched only for entries whose Platform is Steam, and Aliases is split on the
        /// pipe character for DefByName. BaseFps feeds ApplyFps, Featured sorts entries first,
        /// ExeHint is a path relative to the install folder for FindExe, and CfgHint is copied into
        /// CfgPath unchanged. DefByName returns the first entry that matches, so the order of this
        /// list decides ties between overlapping aliases.
        /// </summary>
        static readonly List<GameDef> Catalog = new List<GameDef>
        {
            new GameDef { Id="cs2", Name="Counter-Strike 2", Platform="Steam", AppId="730",
                Aliases="Counter-Strike 2|Counter-Strike Global Offensive|CS2|CS:GO", Accent="#fbbf24", Glyph="CS2",
                Tagline="El rey del competitivo. Prioriza FPS estables y visibilidad.", Genre="competitive",
                ExeHint=@"game\cs2.exe", CfgHint=@"Steam\userdata\<id>\730\local\cfg", BaseFps=330, Featured=true },

            new GameDef { Id="minecraft", Name="Minecraft Java", Platform="Standalone", AppId="",
                Aliases="Minecraft|Minecraft Launcher|Minecraft Java Edition", Accent="#34d399", Glyph="MC",
                Tagline="Sodium + ajustes correctos: el mayor salto de FPS que puedes hacer.", Genre="sandbox",
                ExeHint="", CfgHint=@".minecraft\options.txt", BaseFps=340, Featured=true },

            new GameDef { Id="valorant", Name="VALORANT", Platform="Riot", AppId="",
                Aliases="VALORANT|Valorant", Accent="#fb7185", Glyph="VAL",
                Tagline="Táctico 5v5. Todo bajo salvo la nitidez de los modelos.", Genre="competitive",
                ExeHint=@"ShooterGame\Binaries\Win64\VALORANT-Win64-Shipping.exe", CfgHint="", BaseFps=320, Featured=true },

            new GameDef { Id="fortnite", Name="Fortnite", Platform="Epic", AppId="",
                Aliases="Fortnite", Accent="#8b5cf6", Glyph="FN",
                Tagline="Modo Rendimiento + DLSS: la combinación de más FPS.", Genre="competitive",
                ExeHint=@"FortniteGame\Binaries\Win64\FortniteClient-Win64-Shipping.exe", CfgHint="", BaseFps=180, Featured=true },

            new GameDef { Id="apex", Name="Apex Legends", Platform="Steam", AppId="1172470",
                Aliases="Apex Legends", Accent="#f87171", Glyph="APX",
                Tagline="Movimiento rápido: frametime bajo antes que calidad.", Genre="competitive",
                ExeHint="", CfgHint="", BaseFps=150 },

            new GameDef { Id="r6", Name="Rainbow Six Siege", Platform="Steam", AppId="359550",
                Aliases="Rainbow Six Siege|Tom Clancy's Rainbow Six Siege", Accent="#60a5fa", Glyph="R6",
                Tagline="Competitivo táctico. Sombras medias y texturas nítidas.", Genre="competitive",
                ExeHint="", CfgHint="", BaseFps=210 },

            new GameDef { Id="overwatch2", Name="Overwatch 2", Platform="Steam", AppId="2357570",
                Aliases="Overwatch 2|Overwatch", Accent="#f59e0b", Glyph="OW2",
                Tagline="Hero shooter: 300 FPS posibles con el perfil bajo.", Genre="competitive",
                ExeHint="", CfgHint="", BaseFps=230 },

            new GameDef { Id="pubg", Name="PUBG: Battlegrounds", Platform="Steam", AppId="578080",
                Aliases="PUBG|PUBG: BATTLEGROUNDS", Accent="#eab308", Glyph="PBG",
                Tagline="Battle royale. Distancia de visión alta y sombras bajas.", Genre="competitive",
                ExeHint="", CfgHint="", BaseFps=150 },

            new GameDef { Id="warzone", Name="Call of Duty: Warzone", Platform="Battle.net", AppId="",
                Aliases="Call of Duty HQ|Call of Duty: Warzone|Warzone", Accent="#a3e635", Glyph="WZ",
                Tagline="Warzone pide VRAM: texturas medias y DLSS Calidad.", Genre="competitive",
                ExeHint="", CfgHint="", BaseFps=120 },

            new GameDef { Id="thefinals", Name="THE FINALS", Platform="Steam", AppId="2073850",
                Aliases="THE FINALS|The Finals", Accent="#22d3ee", Glyph="FIN",
                Tagline="Destrucción y 60 jugadores: sombras y efectos al mínimo.", Genre="competitive",
                ExeHint="", CfgHint="", BaseFps=130 },

            new GameDef { Id="marvelrivals", Name="Marvel Rivals", Platform="Steam", AppId="2767030",
                Aliases="Marvel Rivals", Accent="#f43f5e", Glyph="MR",
                Tagline="Hero shooter exigente. DLSS y efectos bajos.", Genre="competitive",
                ExeHint="", CfgHint="", BaseFps=120 },

            new GameDef { Id="gta5", Name="Grand Theft Auto V", Platform="Steam", AppId="271590",
                Aliases="Grand Theft Auto V|GTA V|GTAV", Accent="#84cc16", Glyph="GTA",
                Tagline="Mundo abierto clásico. Sombras y densidad equilibradas.", Genre="openworld",
                ExeHint="", CfgHint="", BaseFps=110 },

            new GameDef { Id="cyberpunk", Name="Cyberpunk 2077", Platform="Steam", AppId="1091500",
                Aliases="Cyberpunk 2077", Accent="#facc15", Glyph="CP",
                Tagline="DLSS Calidad + RT off para 60 FPS reales en 1080p.", Genre="openworld",
                ExeHint="", CfgHint="", BaseFps=62 },

            new GameDef { Id="eldenring", Name="ELDEN RING", Platform="Steam", AppId="1245620",
                Aliases="ELDEN RING|Elden Ring", Accent="#d4a72c", Glyph="ER",
                Tagline="60 FPS estables: el juego está limitado a 60 por diseño.", Genre="openworld",
                ExeHint="", CfgHint="", BaseFps=60 },

            new GameDef { Id="forza5", Name="Forza Horizon 5", Platform="Steam", AppId="1551360",
                Aliases="Forza Horizon 5", Accent="#38bdf8", Glyph="FH5",
                Tagline="Muy bien optimizado. Calidad alta y 100+ FPS.", Genre="openworld",
                ExeHint="", CfgHint="", BaseFps=95 },

            new GameDef { Id="rdr2", Name="Red Dead Redemption 2", Platform="Steam", AppId="1174180",
                Aliases="Red Dead Redemption 2|RDR2", Accent="#dc2626", Glyph="RDR",
                Tagline="Pesado en CPU y GPU. Calidad media + DLSS.", Genre="openworld",
                ExeHint="", CfgHint="", BaseFps=70 },

            new GameDef { Id="rust", Name="Rust", Platform="Steam", AppId="252490",
                Aliases="Rust", Accent="#fb923c", Glyph="RUST",
                Tagline="Supervivencia con mucho CPU. Distancia de dibujado media.", Genre="survival",
                ExeHint="", CfgHint="", BaseFps=90 },

            new GameDef { Id="palworld", Name="Palworld", Platform="Steam", AppId="1623730",
                Aliases="Palworld", Accent="#2dd4bf", Glyph="PAL",
                Tagline="Mundo abierto con muchas entidades: sombras bajas.", Genre="survival",
                ExeHint="", CfgHint="", BaseFps=75 },

            new GameDef { Id="forest2", Name="Sons of the Forest", Platform="Steam", AppId="1326470",
                Aliases="Sons of the Forest|The Forest", Accent="#65a30d", Glyph="SF",
                Tagline="Supervivencia realista. Texturas altas, niebla baja.", Genre="survival",
                ExeHint="", CfgHint="", BaseFps=80 },

            new GameDef { Id="ark", Name="ARK: Survival Ascended", Platform="Steam", AppId="2399830",
                Aliases="ARK: Survival Ascended|ARK Survival Ascended|ARK", Accent="#84cc16", Glyph="ARK",
                Tagline="Uno de los más pesados. FSR/DLSS obligatorio.", Genre="survival",
                ExeHint="", CfgHint="", BaseFps=48 },

            new GameDef { Id="lol", Name="League of Legends", Platform="Riot", AppId="",
                Aliases="League of Legends|LoL", Accent="#818cf8", Glyph="LOL",
                Tagline="MOBA ligero. 300+ FPS con ajustes competitivos.", Genre="moba",
                ExeHint="", CfgHint="", BaseFps=310 },

            new GameDef { Id="dota2", Name="Dota 2", Platform="Steam", AppId="570",
                Aliases="Dota 2|Dota", Accent="#ef4444", Glyph="DOTA",
                Tagline="MOBA de Valve. Bajo en GPU, sensible al CPU.", Genre="moba",
                ExeHint="", CfgHint="", BaseFps=220 },

            new GameDef { Id="tf2", Name="Team Fortress 2", Platform="Steam", AppId="440",
                Aliases="Team Fortress 2|TF2", Accent="#f97316", Glyph="TF2",
                Tagline="Clásico rápido: configuración competitiva de 6v6.", Genre="competitive",
                ExeHint="", CfgHint="", BaseFps=260 },

            new GameDef { Id="l4d2", Name="Left 4 Dead 2", Platform="Steam", AppId="550",
                Aliases="Left 4 Dead 2|L4D2", Accent="#22c55e", Glyph="L4D",
                Tagline="Cooperativo clásico. FPS altos y sombras simples.", Genre="coop",
                ExeHint="", CfgHint="", BaseFps=250 },

            new GameDef { Id="helldivers2", Name="HELLDIVERS 2", Platform="Steam", AppId="553850",
                Aliases="HELLDIVERS 2|Helldivers 2", Accent="#facc15", Glyph="HD2",
                Tagline="Cooperativo masivo. Efectos y sombras contenidos.", Genre="coop",
                ExeHint="", CfgHint="", BaseFps=85 },

            new GameDef { Id="terraria", Name="Terraria", Platform="Steam", AppId="105600",
                Aliases="Terraria", Accent="#22d3ee", Glyph="TER",
                Tagline="Sandbox 2D: ilimitado y sin esfuerzo para tu equipo.", Genre="sandbox",
                ExeHint="", CfgHint="", BaseFps=300 },

            new GameDef { Id="roblox", Name="Roblox", Platform="Standalone", AppId="",
                Aliases="Roblox|Roblox Player", Accent="#ef4444", Glyph="RBX",
                Tagline="Sandbox social. Los límites los pone cada experiencia.", Genre="sandbox",
                ExeHint="", CfgHint="", BaseFps=180 },

            new GameDef { Id="gmod", Name="Garry's Mod", Platform="Steam", AppId="4000",
                Aliases="Garry's Mod|Garrys Mod|GMod", Accent="#a78bfa", Glyph="GMOD",
                Tagline="Sandbox de Source. Más FPS con sombras y modelos simples.", Genre="sandbox",
                ExeHint="", CfgHint="", BaseFps=200 },

            new GameDef { Id="rocketleague", Name="Rocket League", Platform="Steam", AppId="252950",
                Aliases="Rocket League", Accent="#38bdf8", Glyph="RL",
                Tagline="Deportes con coches. 240 FPS y latencia mínima.", Genre="sports",
                ExeHint="", CfgHint="", BaseFps=240 },

            new GameDef { Id="fc25", Name="EA SPORTS FC 25", Platform="EA App", AppId="",
                Aliases="EA SPORTS FC 25|EA Sports FC 25|FC 25", Accent="#22c55e", Glyph="FC25",
                Tagline="Fútbol. Público y césped son los ajustes que más cuestan.", Genre="sports",
                ExeHint="", CfgHint="", BaseFps=120 },

            new GameDef { Id="nba2k25", Name="NBA 2K25", Platform="Steam", AppId="2878980",
                Aliases="NBA 2K25|NBA 2K", Accent="#f97316", Glyph="NBA",
                Tagline="Baloncesto. Texturas altas y público bajo.", Genre="sports",
                ExeHint="", CfgHint="", BaseFps=110 },

            new GameDef { Id="amongus", Name="Among Us", Platform="Steam", AppId="945360",
                Aliases="Among Us", Accent="#f43f5e", Glyph="AU",
                Tagline="Ligero. Cualquier equipo lo mueve a 300 FPS.", Genre="social",
                ExeHint="", CfgHint="", BaseFps=300 },

            new GameDef { Id="wow", Name="World of Warcraft", Platform="Battle.net", AppId="",
                Aliases="World of Warcraft|WoW", Accent="#fbbf24", Glyph="WOW",
                Tagline="MMO con raids. Sombras y distancia controladas.", Genre="mmo",
                ExeHint="", CfgHint="", BaseFps=120 },

            new GameDef { Id="genshin", Name="Genshin Impact", Platform="Standalone", AppId="",
                Aliases="Genshin Impact|Genshin", Accent="#38bdf8", Glyph="GI",
                Tagline="Mundo abierto anime. 60 FPS estables sin bajar nitidez.", Genre="openworld",
                ExeHint="", CfgHint="", BaseFps=90 }
        };

        // ------------------------------------------------------------------
        // API: detección
        // ------------------------------------------------------------------

        public static object List(bool force)
        {
            // Returns the cached listing when it is younger than 20 seconds unless force is set;
            // otherwise it runs a full scan and replaces both caches. Example: a call 12 s after
            // the last scan gets the same dictionary back, while a call at 25 s rescans.
            lock (Gate)
            {
                if (!force && listCache != null && (DateTime.Now - listCacheAt).TotalSeconds < 20)
                    return listCache;

                // Hardware is detected once per scan and passed to every detector, so all FPS
                // estimates in one listing come from the same profile.
                HardwareProfile hw = HardwareProfile.Detect();
                List<GameItem> items = Detect(hw);
                // Kept for FindItem, so later preset, export and folder calls work on the same
                // objects shown in this listing. ClearCache leaves this list untouched.
                itemsCache = items;

                List<object> arr = new List<object>();
                // Counts the items whose Featured flag is set; the UI receives it alongside the
                // total.
                int featured = 0;
                foreach (GameItem g in items)
                {
                    if (g.Featured) featured++;
                    // ToUi builds a full preset for each game just to count its rows, so this loop
                    // also runs a hardware detection once per item.
                    arr.Add(ToUi(g));
                }

                // Shape read by the UI: items in sorted order, the item count, the featured count,
                // the hardware profile, and the local scan time formatted as HH:mm:ss.
                listCache = new Dictionary<string, object>
                {
                    { "items", arr },
                    { "count", items.Count },
                    { "featured", featured },
                    { "hardware", hw.ToUi() },
                    { "scannedAt", DateTime.Now.ToString("HH:mm:ss") }
                };
                // Stamped after the scan finishes, so the 20-second window starts when the result
                // is ready, not when scanning began.
                listCacheAt = DateTime.Now;
                // Every completed scan is logged with its item count and the hardware summary,
                // whether or not the scan was slow.
                Log.Write("Juegos detectados: " + items.Count + " (" + hw.Summary + ")");
                return listCache;
            }
        }

        /// <summary>
        /// Forces the next List call to rescan by dropping the UI result and its timestamp.
        /// itemsCache is not reset, so FindItem keeps using the previous items until that scan
        /// runs.
        /// </summary>
        public static void ClearCache()
        {
            lock (Gate) { listCache = null; listCacheAt = DateTime.MinValue; }
        }

        /// <summary>
        /// Flattens a GameItem into the dictionary the UI reads. fpsLabel joins the two bounds with
        /// an en dash, so 285 and 385 become "285–385 FPS". settings is the row count of a freshly
        /// built preset, and star is true only for the minecraft id.
        /// </summary>
        static Dictionary<string, object> ToUi(GameItem g)
        {
            return new Dictionary<string, object>
            {
                { "id", g.Id },
                { "name", g.Name },
                { "platform", g.Platform },
                { "path", g.Path },
                { "exe", g.Exe },
                { "cfgPath", g.CfgPath },
                { "accent", g.Accent },
                { "glyph", g.Glyph },
                { "tagline", g.Tagline },
                { "genre", g.Genre },
                { "sizeMb", g.SizeMb },
                { "size", g.SizeText },
                { "featured", g.Featured },
                { "custom", g.Custom },
                { "fpsLow", g.FpsLow },
                { "fpsHigh", g.FpsHigh },
                { "fpsLabel", g.FpsLow + "–" + g.FpsHigh + " FPS" },
                { "settings", PresetFor(g).Count },
                { "star", g.Id == "minecraft" }
            };
        }

        // ------------------------------------------------------------------
        // Detección por plataforma
        // ------------------------------------------------------------------

        static List<GameItem> Detect(HardwareProfile hw)
        {
            // Shared by all detectors: an id added by one detector makes the later ones skip that
            // game, so Steam entries win over Epic, registry and the Minecraft folder. Ids are
            // compared ignoring case.
            List<GameItem> items = new List<GameItem>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // One stopwatch gives cumulative readings, so each step's time is the running total
            // minus the earlier steps. Example: readings of 120, 180, 400 and 410 ms give steam
            // 120, epic 60, registry 220 and minecraft 10.
            Stopwatch sw = Stopwatch.StartNew();
            long stepSteam = 0, stepEpic = 0, stepRegistry = 0, stepMinecraft = 0;
            // Each detector is wrapped on its own, so an exception is logged and the scan
            // continues with whatever items were already added, including partial results from the
            // failing detector.
            try { DetectSteam(items, seen, hw); } catch (Exception ex) { Log.Error("Games.Steam", ex); }
            stepSteam = sw.ElapsedMilliseconds;
            try { DetectEpic(items, seen, hw); } catch (Exception ex) { Log.Error("Games.Epic", ex); }
            stepEpic = sw.ElapsedMilliseconds - stepSteam;
            try { DetectRegistry(items, seen, hw); } catch (Exception ex) { Log.Error("Games.Registry", ex); }
            stepRegistry = sw.ElapsedMilliseconds - stepSteam - stepEpic;
            try { DetectMinecraft(items, seen, hw); } catch (Exception ex) { Log.Error("Games.Minecraft", ex); }
            stepMinecraft = sw.ElapsedMilliseconds - stepSteam - stepEpic - stepRegistry;

            // The per-step breakdown is logged only for scans that took 250 ms or more.
            if (sw.ElapsedMilliseconds >= 250)
                Log.Write(string.Format("Escaneo de juegos: {0} ms (steam {1}, epic {2}, registro {3}, minecraft {4})",
                    sw.ElapsedMilliseconds, stepSteam, stepEpic, stepRegistry, stepMinecraft));

            // Sort order: featured games first, then the higher upper FPS estimate, then the name
            // ignoring case. Example: two non-featured games with FpsHigh 385 and 200 list the 385
            // one first whatever their names are.
            items.Sort(delegate(GameItem a, GameItem b)
            {
                if (a.Featured != b.Featured) return a.Featured ? -1 : 1;
                if (a.FpsHigh != b.FpsHigh) return b.FpsHigh.CompareTo(a.FpsHigh);
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return items;
        }

        /// <summary>
        /// Reads every appmanifest file in the steamapps folder of each known library root and
        /// turns the installed ones into items. A folder that cannot be listed, or a manifest that
        /// cannot be read, is skipped without logging.
        /// </summary>
        static void DetectSteam(List<GameItem> items, HashSet<string> seen, HardwareProfile hw)
        {
            List<string> roots = SteamRoots();
            foreach (string root in roots)
            {
                string steamapps = Path.Combine(root, "steamapps");
                if (!Directory.Exists(steamapps)) continue;
                string[] manifests = null;
                try { manifests = Directory.GetFiles(steamapps, "appmanifest_*.acf"); }
                catch { continue; }

                foreach (string acf in manifests)
                {
                    string text;
                    try { text = File.ReadAllText(acf); } catch { continue; }
                    // Each value comes from the first matching quoted key/value pair in the
                    // manifest text, or is empty when the key is absent.
                    string appId = Field(text, "appid");
                    string name = Field(text, "name");
                    string installDir = Field(text, "installdir");
                    long sizeOnDisk = 0;
                    // A missing or non-numeric SizeOnDisk leaves the size at 0, which SizeLabel
                    // turns into an empty label.
                    long.TryParse(Field(text, "SizeOnDisk"), out sizeOnDisk);
                    // Games whose install folder is unknown or no longer on disk are skipped even
                    // though a manifest still exists.
                    if (string.IsNullOrEmpty(installDir)) continue;
                    string dir = Path.Combine(Path.Combine(steamapps, "common"), installDir);
                    if (!Directory.Exists(dir)) continue;

                    // Catalog matching tries the app id first, then the manifest name through
                    // aliases. Only unmatched entries go through the tool filter, so a catalog
                    // game is never dropped as a tool.
                    GameDef def = DefByAppId(appId);
                    if (def == null) def = DefByName(name);
                    if (def == null && IsSteamTool(appId, installDir, name)) continue;

                    // Unknown games get "steam-" plus the app id, for example "steam-12345". When
                    // the manifest has no app id they get "steam-" plus a slug of the name
                    // instead.
                    string id = def != null ? def.Id : "steam-" + (string.IsNullOrEmpty(appId) ? Slug(name) : appId);
                    if (!seen.Add(id)) continue;

                    GameItem g = new GameItem();
                    g.Def = def;
                    g.Id = id;
                    g.Name = def != null ? def.Name : CleanName(name);
                    g.Platform = "Steam";
                    g.Path = dir;
                    g.Genre = def != null ? def.Genre : "other";
                    g.Accent = def != null ? def.Accent : "#22d3ee";
                    g.Glyph = def != null ? def.Glyph : Glyph(g.Name);
                    g.Tagline = def != null ? def.Tagline : "Juego de Steam instalado. Preset genérico de FPS.";
                    g.Featured = def != null && def.Featured;
                    g.CfgPath = def != null ? def.CfgHint : "";
                    // The catalog hint is tried first; unknown games go straight to the
                    // largest-executable fallback in FindExe.
                    g.Exe = FindExe(dir, def != null ? def.ExeHint : "");
                    // Bytes become whole megabytes by integer division. Example: 1,610,612,736
                    // bytes give 1536 MB and the label "1.5 GB".
                    g.SizeMb = sizeOnDisk / (1024 * 1024);
                    g.SizeText = SizeLabel(g.SizeMb);
                    // The FPS range must be computed after Def and Genre are set, because ApplyFps
                    // reads both.
                    ApplyFps(g, hw);
                    items.Add(g);
                }
            }
        }

        /// <summary>
        /// Collects Steam install roots from three registry values and two default Program Files
        /// folders. It then adds every extra library listed in each root's libraryfolders.vdf. Only
        /// roots known before the vdf pass are searched for vdf files; libraries found in those
        /// files are added but are not searched in turn.
        /// </summary>
        static List<string> SteamRoots()
        {
            List<string> roots = new List<string>();
            AddRoot(roots, RegValue("HKCU", @"Software\Valve\Steam", "SteamPath"));
            AddRoot(roots, RegValue("HKLM", @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"));
            AddRoot(roots, RegValue("HKLM", @"SOFTWARE\Valve\Steam", "InstallPath"));
            AddRoot(roots, @"C:\Program Files (x86)\Steam");
            AddRoot(roots, @"C:\Program Files\Steam");

            // Iterates over a copy because AddRoot appends to roots inside this loop, and changing
            // a list while enumerating it throws.
            foreach (string root in new List<string>(roots))
            {
                string vdf = Path.Combine(Path.Combine(root, "steamapps"), "libraryfolders.vdf");
                try
                {
                    // The vdf is looked for under steamapps first and then under config; a root
                    // with neither contributes no extra libraries.
                    if (!File.Exists(vdf)) vdf = Path.Combine(Path.Combine(root, "config"), "libraryfolders.vdf");
                    if (!File.Exists(vdf)) continue;
                    string text = File.ReadAllText(vdf);
                    // Se aceptan entradas "path" "ruta" y entradas numeradas "n" "X:\ruta".
                    foreach (Match m in Regex.Matches(text,
                        "\"path\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase))
                        AddRoot(roots, m.Groups[1].Value.Replace(@"\\", @"\"));
                    // Takes numbered entries whose quoted value starts with a drive letter and
                    // sits at the start of a line. Example: "1"  "E:\\Games" becomes E:\Games once
                    // the doubled backslashes in the file are collapsed to single ones.
                    foreach (Match m in Regex.Matches(text,
                        "^\\s*\"\\d+\"\\s+\"([A-Za-z]:[^\"]*)\"", RegexOptions.Multiline))
                        AddRoot(roots, m.Groups[1].Value.Replace(@"\\", @"\"));
                }
                catch (Exception ex) { Log.Error("Games.SteamRoots", ex); }
            }
            // Roots come back in discovery order with duplicates removed by AddRoot, so a library
            // listed both in the registry and in a vdf is scanned once.
            return roots;
        }

        /// <summary>
        /// Adds a folder only if it exists, after stripping surrounding quotes, expanding
        /// environment variables and making the path absolute. Duplicates are detected ignoring
        /// case and a trailing backslash, and the stored form has no trailing backslash. Any
        /// failure, such as an invalid path, is silently ignored.
        /// </summary>
        static void AddRoot(List<string> roots, string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
                path = Path.GetFullPath(path);
                if (!Directory.Exists(path)) return;
                string norm = path.TrimEnd('\\');
                foreach (string r in roots)
                    if (string.Equals(r.TrimEnd('\\'), norm, StringComparison.OrdinalIgnoreCase)) return;
                roots.Add(norm);
            }
            catch { }
        }

        /// <summary>
        /// Reads each .item JSON manifest from the launcher's ProgramData folder and adds the
        /// installed games. A file that fails to read or parse is logged, and the remaining files
        /// are still read.
        /// </summary>
        static void DetectEpic(List<GameItem> items, HashSet<string> seen, HardwareProfile hw)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Epic\EpicGamesLauncher\Data\Manifests");
            if (!Directory.Exists(dir)) return;
            string[] files;
            try { files = Directory.GetFiles(dir, "*.item"); } catch { return; }
            foreach (string file in files)
            {
                try
                {
                    Dictionary<string, object> manifest = Js.Obj(File.ReadAllText(file));
                    string display = Js.GetS(manifest, "DisplayName", "");
                    string location = Js.GetS(manifest, "InstallLocation", "");
                    string launch = Js.GetS(manifest, "LaunchExecutable", "");
                    string appName = Js.GetS(manifest, "AppName", "");
                    // Entries without a display name, or whose install folder is missing on disk,
                    // are skipped.
                    if (string.IsNullOrEmpty(display) || string.IsNullOrEmpty(location) || !Directory.Exists(location)) continue;

                    // Matches by display name first and then by the internal app name. Unmatched
                    // games get "epic-" plus a slug of the display name as their id.
                    GameDef def = DefByName(display);
                    if (def == null && !string.IsNullOrEmpty(appName)) def = DefByName(appName);
                    string id = def != null ? def.Id : "epic-" + Slug(display);
                    if (!seen.Add(id)) continue;

                    GameItem g = new GameItem();
                    g.Def = def;
                    g.Id = id;
                    g.Name = def != null ? def.Name : CleanName(display);
                    g.Platform = "Epic";
                    g.Path = location;
                    g.Genre = def != null ? def.Genre : "other";
                    g.Accent = def != null ? def.Accent : "#8b5cf6";
                    g.Glyph = def != null ? def.Glyph : Glyph(g.Name);
                    g.Tagline = def != null ? def.Tagline : "Juego de Epic Games instalado. Preset genérico de FPS.";
                    g.Featured = def != null && def.Featured;
                    g.CfgPath = def != null ? def.CfgHint : "";
                    // The manifest's launch executable is preferred over the catalog ExeHint as
                    // the search hint; FindExe joins it to the install folder and, failing that,
                    // searches for its file name.
                    g.Exe = FindExe(location, string.IsNullOrEmpty(launch) ? (def != null ? def.ExeHint : "") : launch);
                    // InstallSize is read as bytes and converted to whole megabytes; it is 0 when
                    // absent, which yields an empty size label.
                    g.SizeMb = Js.GetL(manifest, "InstallSize", 0) / (1024 * 1024);
                    g.SizeText = SizeLabel(g.SizeMb);
                    ApplyFps(g, hw);
                    items.Add(g);
                }
                catch (Exception ex) { Log.Error("Games.EpicItem", ex); }
            }
        }

        /// <summary>
        /// Scans the uninstall keys of both the machine and user hives in both the 64- and 32-bit
        /// views, four combinations in all. Only entries that match a catalog game are added, so
        /// unknown programs are never listed from this source. Size is unknown here and stays 0. An
        /// error in one combination is logged and the others still run.
        /// </summary>
        static void DetectRegistry(List<GameItem> items, HashSet<string> seen, HardwareProfile hw)
        {
            RegistryHive[] hives = { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            RegistryView[] views = { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryHive hive in hives)
                foreach (RegistryView view in views)
                {
                    try
                    {
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                        {
                            // continue inside the using blocks disposes the opened keys before
                            // moving to the next view.
                            if (uninstall == null) continue;
                            foreach (string child in uninstall.GetSubKeyNames())
                            {
                                using (RegistryKey key = uninstall.OpenSubKey(child))
                                {
                                    if (key == null) continue;
                                    string display = Convert.ToString(key.GetValue("DisplayName"));
                                    if (string.IsNullOrEmpty(display)) continue;
                                    GameDef def = DefByName(display);
                                    // This early check avoids probing folders for games already
                                    // found. The later seen.Add still guards against the same game
                                    // appearing under several keys or views.
                                    if (def == null || seen.Contains(def.Id)) continue;
                                    string location = Convert.ToString(key.GetValue("InstallLocation"));
                                    string icon = Convert.ToString(key.GetValue("DisplayIcon"));
                                    string exe = "";
                                    // The install folder is preferred. Without it, an existing
                                    // executable named in DisplayIcon is used, and its folder
                                    // becomes the location.
                                    if (!string.IsNullOrEmpty(location) && Directory.Exists(location))
                                        exe = FindExe(location, def.ExeHint);
                                    else if (!string.IsNullOrEmpty(icon))
                                    {
                                        string clean = icon.Trim().Trim('"');
                                        // Strips an icon index suffix: "C:\Games\g.exe,0" becomes
                                        // "C:\Games\g.exe". A comma at position 2 or earlier is
                                        // not treated as a separator.
                                        int comma = clean.LastIndexOf(',');
                                        if (comma > 2) clean = clean.Substring(0, comma);
                                        if (File.Exists(clean)) { exe = clean; location = Path.GetDirectoryName(clean); }
                                    }
                                    // An entry is skipped when neither source yields an existing
                                    // folder.
                                    if (string.IsNullOrEmpty(location) || !Directory.Exists(location)) continue;
                                    // Roblox entries can point into a version subfolder; the root
                                    // folder is stored instead.
                                    if (def.Id == "roblox") location = RobloxRoot(location);
                                    // The id is claimed only now, after a usable folder was found,
                                    // so an unusable key does not block a later key for the same
                                    // game.
                                    if (!seen.Add(def.Id)) continue;
                                    GameItem g = new GameItem();
                                    g.Def = def;
                                    g.Id = def.Id;
                                    g.Name = def.Name;
                                    // PlatformLabel gives the launcher name for known non-Steam
                                    // catalog ids and "PC" for all others.
                                    g.Platform = PlatformLabel(def);
                                    g.Path = location;
                                    g.Genre = def.Genre;
                                    g.Accent = def.Accent;
                                    g.Glyph = def.Glyph;
                                    g.Tagline = def.Tagline;
                                    g.Featured = def.Featured;
                                    g.CfgPath = def.CfgHint;
                                    g.Exe = exe;
                                    g.SizeMb = 0;
                                    g.SizeText = "";
                                    ApplyFps(g, hw);
                                    items.Add(g);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { Log.Error("Games.RegistryView", ex); }
                }
        }

        /// <summary>
        /// Adds Minecraft Java when a .minecraft folder exists in the roaming AppData folder and no
        /// earlier detector claimed the minecraft id. The launcher executable is optional: if
        /// neither Program Files location holds it, the item is added with an empty Exe.
        /// </summary>
        static void DetectMinecraft(List<GameItem> items, HashSet<string> seen, HardwareProfile hw)
        {
            string mcDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
            if (!Directory.Exists(mcDir)) return;
            if (seen.Contains("minecraft")) return;

            string exe = "";
            string[] probes = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Minecraft Launcher\MinecraftLauncher.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Minecraft Launcher\MinecraftLauncher.exe")
            };
            foreach (string p in probes) if (File.Exists(p)) { exe = p; break; }

            // The catalog entry supplies the display data; without it nothing is added.
            GameDef def = Catalog.Find(delegate(GameDef d) { return d.Id == "minecraft"; });
            if (def == null) return;
            seen.Add(def.Id);

            GameItem g = new GameItem();
            g.Def = def;
            g.Id = def.Id;
            g.Name = def.Name;
            g.Platform = "Standalone";
            g.Path = mcDir;
            g.Genre = def.Genre;
            g.Accent = def.Accent;
            g.Glyph = def.Glyph;
            g.Tagline = def.Tagline;
            // Set to true directly rather than copied from the catalog entry.
            g.Featured = true;
            // Unlike the other detectors, this CfgPath is a real file path under the detected
            // folder, which lets OpenFolder select it when the file exists.
            g.CfgPath = Path.Combine(mcDir, "options.txt");
            g.Exe = exe;
            g.SizeMb = 0;
            // The size label reads "Java" instead of a size, because no size is read for this
            // source.
            g.SizeText = "Java";
            ApplyFps(g, hw);
            items.Add(g);
        }

        /// <summary>
        /// Looks for the game executable in three stages. It first tries the hint joined to the
        /// folder, then the first file with the hint's name found anywhere below the folder, in an
        /// order set by the file system. Last, it takes the largest .exe in the top folder whose
        /// name lacks installer, redistributable or crash-reporter words. Any IO error, including
        /// one during the recursive search, returns an empty string.
        /// </summary>
        static string FindExe(string dir, string hint)
        {
            try
            {
                if (!string.IsNullOrEmpty(hint))
                {
                    string direct = Path.Combine(dir, hint);
                    if (File.Exists(direct)) return direct;
                    string file = Path.GetFileName(hint);
                    if (!string.IsNullOrEmpty(file))
                    {
                        string[] hits = Directory.GetFiles(dir, file, SearchOption.AllDirectories);
                        if (hits.Length > 0) return hits[0];
                    }
                }
                // Fallback when no hint is given or the hint finds nothing. Example: a folder with
                // game.exe (80 MB), unins000.exe and launcher.exe (5 MB) returns game.exe.
                string[] all = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly);
                string best = "";
                long bestSize = -1;
                foreach (string f in all)
                {
                    string lower = Path.GetFileName(f).ToLowerInvariant();
                    if (lower.IndexOf("unins") >= 0 || lower.IndexOf("setup") >= 0 || lower.IndexOf("redist") >= 0 ||
                        lower.IndexOf("dxsetup") >= 0 || lower.IndexOf("vcredist") >= 0 || lower.IndexOf("crash") >= 0)
                        continue;
                    long size = 0;
                    // A file whose length cannot be read counts as size 0. It can still win when
                    // it is the only candidate, because bestSize starts at -1.
                    try { size = new FileInfo(f).Length; } catch { }
                    if (size > bestSize) { bestSize = size; best = f; }
                }
                // Empty when the top folder holds no executable that passed the filter.
                return best;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the value of the first quoted key/value pair with this key, ignoring case; null
        /// text counts as empty. Example: "appid"  "12345" gives "12345". Keys are escaped, so
        /// names with regex characters match literally.
        /// </summary>
        static string Field(string text, string name)
        {
            Match m = Regex.Match(text ?? "", "\"" + Regex.Escape(name) + "\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Reads one registry value through Regx.Read and returns it as a string. Any exception
        /// becomes an empty string, which AddRoot then ignores.
        /// </summary>
        static string RegValue(string hive, string path, string name)
        {
            try { return Convert.ToString(Regx.Read(hive, path, name).Value); } catch { return ""; }
        }

        /// <summary>
        /// Matches only catalog entries whose Platform is "Steam", so a manifest app id never
        /// resolves to a game listed under another platform. An empty app id returns null.
        /// </summary>
        static GameDef DefByAppId(string appId)
        {
            if (string.IsNullOrEmpty(appId)) return null;
            foreach (GameDef def in Catalog)
                if (def.Platform == "Steam" && def.AppId == appId) return def;
            return null;
        }

        /// <summary>
        /// Filters out launcher tools and runtimes that have manifests like games. Returns true for
        /// any app id in the fixed list, or when the lowercased name or folder contains any listed
        /// phrase. Called only for entries with no catalog match.
        /// </summary>
        static bool IsSteamTool(string appId, string folder, string name)
        {
            string[] toolIds = { "228980", "250820", "1070560", "1391110", "1493710", "2180100", "1628350", "1826330", "961940", "1161040" };
            foreach (string t in toolIds)
                if (t == appId) return true;
            string n = (name ?? "").ToLowerInvariant();
            string f = (folder ?? "").ToLowerInvariant();
            string[] words = { "steamworks", "redistributable", "steamvr", "steam linux runtime", "proton", "steam controller",
                "steam link", "steam audio", "steam play", "wallpaper engine", "steamworks sdk" };
            foreach (string w in words)
            {
                if (n.IndexOf(w, StringComparison.Ordinal) >= 0) return true;
                if (f.IndexOf(w, StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        /// <summary>Busca una definición permitiendo aliases (título con/sin marca, "(TM)"…).</summary>
        static GameDef DefByName(string name)
        {
            // The name is cleaned and lowercased, then catalog entries are tried in order: exact
            // name, exact alias, then containment for aliases of six or more characters. Example:
            // "Tom Clancy's Rainbow Six® Siege" loses the ® and equals an r6 alias. A short alias
            // such as "CS2" only matches exactly.
            if (string.IsNullOrEmpty(name)) return null;
            string n = CleanName(name).ToLowerInvariant();
            foreach (GameDef def in Catalog)
            {
                if (def.Name.ToLowerInvariant() == n) return def;
                string[] aliases = def.Aliases.Split('|');
                foreach (string raw in aliases)
                {
                    string a = raw.Trim().ToLowerInvariant();
                    if (a.Length == 0) continue;
                    if (n == a) return def;
                    // Aliases shorter than six characters, such as "LoL" or "ARK", never match as
                    // substrings, only as the whole cleaned name.
                    if (a.Length >= 6 && n.IndexOf(a, StringComparison.Ordinal) >= 0) return def;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes trademark and registered marks in both text and symbol form and collapses runs
        /// of whitespace to one space. Null or empty input becomes "Juego", which is also the
        /// display name given to nameless unknown games.
        /// </summary>
        static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Juego";
            string n = name.Trim();
            n = n.Replace("(TM)", "").Replace("(R)", "").Replace("™", "").Replace("®", "");
            n = Regex.Replace(n, "\\s+", " ").Trim();
            return n;
        }

        /// <summary>
        /// Lowercases the name and turns every run of characters outside a-z and 0-9 into one
        /// hyphen, trimming hyphens at both ends. Example: "Half-Life: Alyx" becomes
        /// "half-life-alyx". Accented letters count as separators too. A result with nothing left
        /// becomes "juego".
        /// </summary>
        static string Slug(string name)
        {
            string s = (name ?? "juego").ToLowerInvariant();
            s = Regex.Replace(s, "[^a-z0-9]+", "-").Trim('-');
            return s.Length == 0 ? "juego" : s;
        }

        /// <summary>
        /// Takes the first three letters or digits of the uppercased name and pads with "?" when
        /// there are fewer. Examples: "Hades II" gives "HAD", "Q" gives "Q??", and a name with no
        /// ASCII letters or digits gives "???".
        /// </summary>
        static string Glyph(string name)
        {
            string n = Regex.Replace((name ?? "?").ToUpperInvariant(), "[^A-Z0-9]", "");
            return n.Length < 3 ? (n + "???").Substring(0, 3) : n.Substring(0, 3);
        }

        /// <summary>
        /// Launcher label for games found through the registry: Riot, Battle.net, EA App or
        /// Standalone for the listed catalog ids, and "PC" for everything else, including a null
        /// definition.
        /// </summary>
        static string PlatformLabel(GameDef def)
        {
            if (def == null) return "PC";
            if (def.Id == "valorant" || def.Id == "lol") return "Riot";
            if (def.Id == "wow" || def.Id == "warzone") return "Battle.net";
            if (def.Id == "fc25") return "EA App";
            if (def.Id == "minecraft" || def.Id == "roblox" || def.Id == "genshin") return "Standalone";
            return "PC";
        }

        /// <summary>
        /// Empty for zero or negative sizes. From 1024 MB up the size is shown in GB with one
        /// decimal in the current culture's number format, so 1536 gives 1.5 GB. Below that it is
        /// shown in whole MB.
        /// </summary>
        static string SizeLabel(long mb)
        {
            if (mb <= 0) return "";
            if (mb >= 1024) return Math.Round(mb / 1024.0, 1) + " GB";
            return mb + " MB";
        }

        /// <summary>
        /// Only paths containing a \Versions\ segment change: the method climbs parent folders
        /// until one is named Roblox, so C:\Data\Roblox\Versions\v1 becomes C:\Data\Roblox. Without
        /// such an ancestor the trimmed input comes back, and on an error the original input does.
        /// </summary>
        static string RobloxRoot(string dir)
        {
            // Si el registro apuntó a una versión, sube hasta la carpeta raíz Roblox.
            try
            {
                string full = dir.TrimEnd('\\');
                if (full.IndexOf(@"\Versions\", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    DirectoryInfo di = new DirectoryInfo(full);
                    while (di != null && !string.Equals(di.Name, "Roblox", StringComparison.OrdinalIgnoreCase)) di = di.Parent;
                    if (di != null && Directory.Exists(di.FullName)) return di.FullName;
                }
                return full;
            }
            catch { return dir; }
        }

        // ------------------------------------------------------------------
        // Modelo de FPS por hardware
        // ------------------------------------------------------------------

        static void ApplyFps(GameItem g, HardwareProfile hw)
        {
            // Scales the catalog base rate, or a genre default for games without one, by GPU and
            // CPU factors normalized so that scores of 52 and 78 give 1.0. Both scores are floored
            // at 10, and exponents below 1 compress large differences. Example: a GPU score of 104
            // gives 2 to the power 0.72, about 1.65.
            int baseFps = g.Def != null ? g.Def.BaseFps : BaseForGenre(g.Genre);
            double gpu = Math.Pow(Math.Max(10, hw.GpuScore) / 52.0, 0.72);
            double cpu = Math.Pow(Math.Max(10, hw.CpuScore) / 78.0, 0.45);
            // CPU-bound genres weight the CPU at 55%; all other genres weight the GPU at 78%. With
            // a GPU score of 52 and a CPU score of 78 the weight is 1.0 either way.
            double weight = (g.Genre == "competitive" || g.Genre == "moba" || g.Genre == "sandbox" || g.Genre == "social")
                ? gpu * 0.45 + cpu * 0.55 : gpu * 0.78 + cpu * 0.22;
            // The weight is clamped to 0.35–2.2, so estimates stay between 35% and 220% of the
            // base rate before the range spread.
            if (weight < 0.35) weight = 0.35;
            if (weight > 2.2) weight = 2.2;

            double tuned = baseFps * weight;
            // The range runs from 14% below to 16% above the tuned value. Example: cs2 with base
            // 330 at weight 1.0 gives 284 and 383, which Round5 turns into 285 and 385.
            int low = (int)Math.Round(tuned * 0.86);
            int high = (int)Math.Round(tuned * 1.16);
            // Low never drops below 30, high never exceeds 520, and high is pushed to low + 10
            // when it falls to or below low. Example: base 48 at weight 0.35 gives 14 and 19,
            // which become 30 and 40.
            if (low < 30) low = 30;
            if (high > 520) high = 520;
            if (high <= low) high = low + 10;
            g.FpsLow = Round5(low);
            g.FpsHigh = Round5(high);
        }

        /// <summary>
        /// Rounds to the nearest multiple of 5, for example 284 to 285 and 383 to 385. An integer
        /// divided by 5 never lands exactly halfway, so no tie rule comes into play.
        /// </summary>
        static int Round5(int v) { return (int)(Math.Round(v / 5.0) * 5.0); }

        /// <summary>
        /// Baseline FPS by genre, used only for items without a catalog definition. Any genre not
        /// listed, including "other", gets 120.
        /// </summary>
        static int BaseForGenre(string genre)
        {
            switch (genre)
            {
                case "competitive": return 170;
                case "openworld": return 82;
                case "sandbox": return 220;
                case "survival": return 82;
                case "moba": return 250;
                case "sports": return 150;
                case "coop": return 140;
                case "mmo": return 105;
                case "social": return 260;
                default: return 120;
            }
        }

        // ------------------------------------------------------------------
        // Presets
        // ------------------------------------------------------------------

        static List<PresetRow> PresetFor(GameItem g)
        {
            // Rebuilds the whole preset with a fresh hardware detection only so ToUi can report
            // how many rows it has.
            HardwareProfile hw = HardwareProfile.Detect();
            PresetData data = BuildPreset(g, hw);
            return data.Rows;
        }

        /// <summary>
        /// Appends a row without checking for an existing row of the same name; Set is the variant
        /// that overwrites an existing row.
        /// </summary>
        static void Add(List<PresetRow> rows, string name, string value, string why)
        {
            PresetRow r = new PresetRow();
            r.Name = name;
            r.Value = value;
            r.Why = why;
            rows.Add(r);
        }

        /// <summary>
        /// Returns the game, the hardware profile and the full preset for one id. Throws when the
        /// id is not in the last scan, and runs a scan first if none has happened yet.
        /// </summary>
        public static object Preset(string id)
        {
            lock (Gate)
            {
                GameItem g = FindItem(id);
                if (g == null) throw new InvalidOperationException("Juego no encontrado: " + id);
                // Hardware is detected again here, so the tier and summary can reflect a newer
                // profile than the FPS range stored on the item at scan time.
                HardwareProfile hw = HardwareProfile.Detect();
                PresetData data = BuildPreset(g, hw);
                return new Dictionary<string, object>
                {
                    { "game", ToUi(g) },
                    { "hardware", hw.ToUi() },
                    { "preset", PresetToUi(data, g, hw) }
                };
            }
        }

        /// <summary>
        /// Converts the rows to plain dictionaries and adds the item's stored FPS bounds plus the
        /// hardware tier fields. Notes are passed on as the same list object, not a copy.
        /// </summary>
        static Dictionary<string, object> PresetToUi(PresetData p, GameItem g, HardwareProfile hw)
        {
            List<object> rows = new List<object>();
            foreach (PresetRow r in p.Rows)
            {
                Dictionary<string, object> row = new Dictionary<string, object>();
                row["name"] = r.Name;
                row["value"] = r.Value;
                row["why"] = r.Why;
                rows.Add(row);
            }
            return new Dictionary<string, object>
            {
                { "profile", p.Profile },
                { "resolution", p.Resolution },
                { "display", p.Display },
                { "fpsLow", g.FpsLow },
                { "fpsHigh", g.FpsHigh },
                { "fpsLabel", g.FpsLow + "–" + g.FpsHigh + " FPS" },
                { "settings", rows },
                { "notes", p.Notes },
                { "launch", p.Launch },
                { "configPath", p.ConfigPath },
                { "configText", p.ConfigText },
                { "tier", hw.Tier },
                { "tierLabel", hw.TierLabel },
                { "summary", hw.Summary }
            };
        }

        /// <summary>
        /// Builds a preset in three stages whose order matters. A genre builder sets the base rows,
        /// Customize overrides or replaces them per game id, and then five system rows and three
        /// notes are appended. Because the shared rows come after Customize, they also close the
        /// list for games whose rows Customize clears, and game-specific notes come before the
        /// shared ones.
        /// </summary>
        static PresetData BuildPreset(GameItem g, HardwareProfile hw)
        {
            PresetData data = new PresetData();
            // A null genre falls through to the generic builder, as does any genre not named
            // below.
            string genre = g.Genre ?? "other";

            if (genre == "competitive") BuildCompetitive(data, g, hw);
            else if (genre == "openworld") BuildOpenWorld(data, g, hw);
            else if (genre == "sandbox") BuildSandbox(data, g, hw);
            else if (genre == "survival") BuildSurvival(data, g, hw);
            else if (genre == "moba") BuildMoba(data, g, hw);
            else if (genre == "sports") BuildSports(data, g, hw);
            else if (genre == "coop") BuildCoop(data, g, hw);
            else if (genre == "mmo") BuildMmo(data, g, hw);
            else if (genre == "social") BuildLight(data, g, hw);
            else BuildGeneric(data, g, hw);

            // Customize must run before the shared rows are added; otherwise the Clear calls for
            // minecraft and amongus would also remove the system rows.
            Customize(data, g, hw);

            Add(data.Rows, "Prioridad del proceso", "Alta", "Windows le da más CPU al juego y menos a los procesos de fondo.");
            Add(data.Rows, "GPU preferida", "Alto rendimiento", "Fuerza la RTX 3050 si el equipo tiene gráficos integrados.");
            Add(data.Rows, "Plan de energía", "Máximo rendimiento", "Evita que Windows baje los relojes de la CPU en plena partida.");
            Add(data.Rows, "Segundo plano", "Cierra Chrome, Discord overlay y grabadores", "Cada proceso abierto resta frametime y RAM.");
            Add(data.Rows, "Temperatura", "Mantén la GPU por debajo de 80 °C", "Si baja el reloj por calor, los FPS caen aunque el preset sea perfecto.");

            // The first note embeds the hardware summary detected for this build, not the one used
            // when the FPS range was computed.
            data.Notes.Add("El preset está calculado para " + hw.Summary + ".");
            data.Notes.Add("Aplica primero el perfil Recomendado de ZalteVia y reinicia antes de medir.");
            data.Notes.Add("Los FPS son una estimación orientativa: dependen del mapa, de los mods y del fondo de escritorio.");
            // Copied from the item, so the preset and the export show a config path only when the
            // detector set one.
            data.ConfigPath = g.CfgPath;
            return data;
        }

        // --- Competitivos ---------------------------------------------------

        static void BuildCompetitive(PresetData p, GameItem g, HardwareProfile hw)
        {
            // For tier 3 and above the resolution stays at native 1080p; lower tiers get a
            // stretched lower resolution. The Resolution row reuses p.Resolution, so Customize can
            // replace the profile field and the row together.
            p.Profile = "Máximo FPS competitivo";
            p.Resolution = hw.Tier >= 3 ? "1920×1080" : "1728×1080 estirado";
            Add(p.Rows, "Modo de pantalla", "Pantalla completa", "Evita el compositor de Windows y reduce el input lag.");
            Add(p.Rows, "Resolución", p.Resolution, "Menos píxeles = más FPS y enemigos igual de visibles.");
            Add(p.Rows, "Escala de resolución", "100% (sin reescalado interno)", "Evita que el juego se vea borroso.");
            Add(p.Rows, "Sombras", "Medias o altas", "En competitivo las sombras delatan enemigos: no las pongas al mínimo.");
            Add(p.Rows, "Texturas", "Bajas o medias", "La VRAM sobrante no da FPS; las texturas altas sí cuestan.");
            Add(p.Rows, "Efectos y postproceso", "Bajos", "Humo, desenfoque y partículas ensucian la imagen y cuestan GPU.");
            Add(p.Rows, "Anti-aliasing", "Desactivado o 2x", "El MSAA alto es el ajuste que más FPS resta.");
            Add(p.Rows, "V-Sync", "Desactivado", "Añade latencia y limita los FPS al refresco del monitor.");
            Add(p.Rows, "NVIDIA Reflex", "Activado + Boost", "Reduce la latencia del sistema en decenas de milisegundos.");
            Add(p.Rows, "Límite de FPS", "0 (ilimitado) o 2× el monitor", "Evita tirones por cola de renderizado.");
            Add(p.Rows, "Motion Blur", "Desactivado", "Sin desenfoque: más claridad al girar la cámara.");
            Add(p.Rows, "Ray Tracing", "Desactivado", "En shooters competitivos no aporta y cuesta mucho.");
            Add(p.Rows, "Campo de visión (FOV)", "90–100", "Más información visual sin deformar en exceso.");
        }

        // --- Mundo abierto --------------------------------------------------

        static void BuildOpenWorld(PresetData p, GameItem g, HardwareProfile hw)
        {
            // Open-world base, fixed regardless of hardware: it turns reconstruction on and ray
            // tracing off, with an FPS cap aimed at a stable 60.
            p.Profile = "Calidad + 60 FPS estables";
            p.Resolution = "1920×1080";
            Add(p.Rows, "Modo de pantalla", "Pantalla completa", "Mejor frametime que el modo ventana sin bordes.");
            Add(p.Rows, "Resolución", "1920×1080", "La resolución nativa mantiene la nitidez del mundo abierto.");
            Add(p.Rows, "DLSS / FSR", "Calidad", "Reconstruye la imagen y suele dar entre un 25% y un 45% más FPS.");
            Add(p.Rows, "Texturas", "Altas", "Si la VRAM alcanza, es el ajuste con mejor relación calidad/impacto.");
            Add(p.Rows, "Sombras", "Medias", "Las sombras altas cuestan mucho en escenas abiertas.");
            Add(p.Rows, "Niebla volumétrica", "Baja", "El ajuste más caro de los mundos abiertos modernos.");
            Add(p.Rows, "Densidad de multitud/tráfico", "Media", "Demasiados NPC o coches saturan la CPU.");
            Add(p.Rows, "Anti-aliasing", "TAA + DLSS", "Suaviza bordes sin el coste del MSAA.");
            Add(p.Rows, "Ray Tracing", "Desactivado", "En una RTX 3050 el coste supera la ganancia visual.");
            Add(p.Rows, "V-Sync", "Desactivado", "Usa el límite de FPS del juego o del panel NVIDIA.");
            Add(p.Rows, "Límite de FPS", "60 o 2× el monitor", "Estabiliza el frametime y baja el consumo.");
            Add(p.Rows, "Motion Blur", "Desactivado", "Más claridad en coches y cámara rápida.");
        }

        // --- Sandbox --------------------------------------------------------

        static void BuildSandbox(PresetData p, GameItem g, HardwareProfile hw)
        {
            // Sandbox base, independent of hardware. It is also the starting point for Minecraft,
            // whose rows Customize discards and rebuilds.
            p.Profile = "Sandbox: FPS máximos";
            p.Resolution = "1920×1080";
            Add(p.Rows, "Calidad de gráficos", "Rápida", "Reduce el coste de luces y sombras sin perder jugabilidad.");
            Add(p.Rows, "Distancia de dibujado", "8–12 chunks", "El ajuste que más CPU consume en mundos de bloques.");
            Add(p.Rows, "Sombras", "Simples o desactivadas", "Las sombras suaves son el mayor gasto de GPU.");
            Add(p.Rows, "Partículas", "Mínimas", "Menos partículas, más frametime estable.");
            Add(p.Rows, "Anti-aliasing", "Desactivado", "En sandbox la nitidez importa más que suavizar bordes.");
            Add(p.Rows, "V-Sync", "Desactivado", "No limites los FPS si tu monitor lo permite.");
            Add(p.Rows, "Límite de FPS", "260 o ilimitado", "Evita el tearing con un límite ligeramente superior al monitor.");
            Add(p.Rows, "Nubes", "Rápidas o desactivadas", "Las nubes volumétricas consumen GPU sin aportar nada.");
        }

        // --- Supervivencia --------------------------------------------------

        static void BuildSurvival(PresetData p, GameItem g, HardwareProfile hw)
        {
            // Survival base. Its only hardware-dependent row is the resolution scale: 100% from
            // tier 2 up, 85% below.
            p.Profile = "Supervivencia: FPS estables";
            p.Resolution = "1920×1080";
            Add(p.Rows, "Modo de pantalla", "Pantalla completa", "Mejor respuesta y menos latencia.");
            Add(p.Rows, "Resolución", "1920×1080", "Nitidez para ver recursos y enemigos a distancia.");
            Add(p.Rows, "Escala de resolución", hw.Tier >= 2 ? "100%" : "85%", "Baja el coste de GPU sin tocar la interfaz.");
            Add(p.Rows, "Texturas", "Medias", "Equilibrio entre VRAM y detalle.");
            Add(p.Rows, "Sombras", "Bajas", "En supervivencia no necesitas sombras realistas.");
            Add(p.Rows, "Efectos y vegetación", "Bajos", "La vegetación densa cuesta CPU y GPU.");
            Add(p.Rows, "Distancia de dibujado", "Media-alta", "Ver jugadores lejanos es ventaja real en Rust y ARK.");
            Add(p.Rows, "DLSS / FSR", "Calidad", "Recupera FPS sin perder demasiada nitidez.");
            Add(p.Rows, "V-Sync", "Desactivado", "Reduce latencia.");
            Add(p.Rows, "Límite de FPS", "120", "Suficiente para supervivencia y más estable.");
        }

        // --- MOBA -----------------------------------------------------------

        static void BuildMoba(PresetData p, GameItem g, HardwareProfile hw)
        {
            // MOBA base, independent of hardware. It includes a mouse row that is not a graphics
            // setting.
            p.Profile = "MOBA: latencia mínima";
            p.Resolution = "1920×1080";
            Add(p.Rows, "Calidad general", "Baja / Rápida", "Los MOBA son ligeros: busca consistencia, no detalle.");
            Add(p.Rows, "Calidad de personajes", "Media", "Mantiene los modelos legibles en peleas de equipo.");
            Add(p.Rows, "Sombras", "Desactivadas", "Cuestan FPS y no aportan información útil.");
            Add(p.Rows, "Efectos", "Bajos", "Menos ruido visual en combates de 5v5.");
            Add(p.Rows, "Entorno", "Bajo", "La cámara está lejos: no necesitas detalle.");
            Add(p.Rows, "Anti-aliasing", "Desactivado", "Nitidez y menos coste.");
            Add(p.Rows, "V-Sync", "Desactivado", "La latencia manda.");
            Add(p.Rows, "Límite de FPS", "240", "Más que suficiente para monitores de 144–240 Hz.");
            Add(p.Rows, "Ratón", "Sin aceleración + 800–1600 DPI", "La configuración del ratón importa más que los gráficos.");
        }

        // --- Deportes -------------------------------------------------------

        static void BuildSports(PresetData p, GameItem g, HardwareProfile hw)
        {
            // Sports base, independent of hardware. The fc25 case edits three of these rows in
            // place by name.
            p.Profile = "Deportes: 120 FPS";
            p.Resolution = "1920×1080";
            Add(p.Rows, "Modo de pantalla", "Pantalla completa", "Menos latencia y frametime más plano.");
            Add(p.Rows, "Resolución", "1920×1080", "Nitidez para leer el campo y la pelota.");
            Add(p.Rows, "Texturas", "Altas", "El detalle de jugadores y balón es clave.");
            Add(p.Rows, "Público / gradas", "Bajo", "Miles de modelos animados cuestan CPU.");
            Add(p.Rows, "Sombras", "Medias", "Equilibrio entre ambiente y rendimiento.");
            Add(p.Rows, "Césped / hierba", "Bajo", "El césped 3D es un gasto oculto importante.");
            Add(p.Rows, "Anti-aliasing", "FXAA / TAA", "Barato y suficiente para cámaras lejanas.");
            Add(p.Rows, "V-Sync", "Desactivado", "Reduce el retardo de respuesta.");
            Add(p.Rows, "Límite de FPS", "120", "Alineado con la mayoría de monitores de 120–144 Hz.");
        }

        // --- Cooperativo ----------------------------------------------------

        static void BuildCoop(PresetData p, GameItem g, HardwareProfile hw)
        {
            // Co-op base, independent of hardware, capped at 120 FPS.
            p.Profile = "Cooperativo: equilibrio";
            p.Resolution = "1920×1080";
            Add(p.Rows, "Modo de pantalla", "Pantalla completa", "Mejor frametime en escenas con muchos enemigos.");
            Add(p.Rows, "Resolución", "1920×1080", "Nitidez para ver aliados y objetivos.");
            Add(p.Rows, "Texturas", "Altas", "Los enemigos y escenarios se leen mejor.");
            Add(p.Rows, "Sombras", "Medias", "Suficientes para ambientación sin hundir los FPS.");
            Add(p.Rows, "Efectos", "Medios", "Baja explosiones y partículas sin perder espectáculo.");
            Add(p.Rows, "DLSS / FSR", "Calidad", "Ideal para mantener 60–100 FPS.");
            Add(p.Rows, "V-Sync", "Desactivado", "Mejor respuesta.");
            Add(p.Rows, "Límite de FPS", "120", "Estable en cooperativo.");
        }

        // --- MMO ------------------------------------------------------------

        static void BuildMmo(PresetData p, GameItem g, HardwareProfile hw)
        {
            // MMO base, independent of hardware, capped at 120 FPS.
            p.Profile = "MMO: raids fluidas";
            p.Resolution = "1920×1080";
            Add(p.Rows, "Calidad general", "Media (5/10)", "Los MMO castigan la CPU en ciudades y raids.");
            Add(p.Rows, "Sombras", "Bajas", "Muchos jugadores proyectando sombras es muy caro.");
            Add(p.Rows, "Distancia de visión", "Media", "Baja el número de objetos y NPC visibles.");
            Add(p.Rows, "Efectos de hechizos", "Medios", "En raid necesitas ver mecánicas, no luces.");
            Add(p.Rows, "Texturas", "Altas", "Poco coste si tienes 8 GB de VRAM.");
            Add(p.Rows, "Ray Tracing", "Desactivado", "No es viable en una RTX 3050 para raid.");
            Add(p.Rows, "V-Sync", "Desactivado", "La latencia importa en PvP.");
            Add(p.Rows, "Límite de FPS", "120", "Suficiente y estable.");
        }

        // --- Ligeros --------------------------------------------------------

        static void BuildLight(PresetData p, GameItem g, HardwareProfile hw)
        {
            // Light base, used for the "social" genre.
            p.Profile = "Ligero: FPS altos";
            p.Resolution = "1920×1080";
            Add(p.Rows, "Calidad", "Baja", "Prioriza fluidez absoluta.");
            Add(p.Rows, "Sombras", "Desactivadas", "Sin impacto visual relevante.");
            Add(p.Rows, "Efectos", "Bajos", "Menos distracciones.");
            Add(p.Rows, "V-Sync", "Desactivado", "Sin límite de refresco.");
            Add(p.Rows, "Límite de FPS", "300", "Aprovecha el hardware.");
        }

        /// <summary>
        /// Fallback for any genre without its own builder, including the "other" genre given to
        /// every detected game without a catalog entry.
        /// </summary>
        static void BuildGeneric(PresetData p, GameItem g, HardwareProfile hw)
        {
            p.Profile = "Equilibrado";
            p.Resolution = "1920×1080";
            Add(p.Rows, "Modo de pantalla", "Pantalla completa", "Mejor rendimiento que ventana.");
            Add(p.Rows, "Resolución", "1920×1080", "Resolución nativa.");
            Add(p.Rows, "Calidad general", "Media", "Punto de partida seguro para cualquier juego.");
            Add(p.Rows, "Texturas", "Altas", "Suelen costar poca GPU si hay VRAM.");
            Add(p.Rows, "Sombras", "Medias", "Equilibrio entre calidad y FPS.");
            Add(p.Rows, "V-Sync", "Desactivado", "Reduce latencia.");
            Add(p.Rows, "DLSS / FSR", "Calidad si está disponible", "Ganancia extra sin perder nitidez.");
            Add(p.Rows, "Límite de FPS", "120", "Estabilidad.");
        }

        // --- Ajustes específicos por juego ---------------------------------

        static void Set(List<PresetRow> rows, string name, string value, string why)
        {
            // Overwrites the value and reason of the first row whose name matches exactly and
            // keeps its position. When no row matches, the setting is appended at the end instead.
            foreach (PresetRow r in rows)
                if (r.Name == name) { r.Value = value; r.Why = why; return; }
            Add(rows, name, value, why);
        }

        /// <summary>
        /// Applies per-game overrides after the genre builder; games without a case keep the genre
        /// preset as built. Most cases edit rows by name with Set, while minecraft and amongus
        /// clear the list and start over.
        /// </summary>
        static void Customize(PresetData p, GameItem g, HardwareProfile hw)
        {
            switch (g.Id)
            {
                // Every name set here exists in the competitive base, so these calls edit rows in
                // place rather than appending.
                case "cs2":
                    p.Profile = "CS2 · Máximo FPS competitivo";
                    p.Resolution = "1280×960 estirado (4:3)";
                    Set(p.Rows, "Resolución", p.Resolution, "El estándar competitivo: hitboxes más anchas y más FPS.");
                    Set(p.Rows, "Sombras", "Altas", "En CS2 las sombras revelan enemigos: aquí sí merece la pena.");
                    Set(p.Rows, "Texturas", "Bajas", "El detalle de texturas no ayuda a apuntar.");
                    Set(p.Rows, "Efectos y postproceso", "Bajos", "Humo y partículas más limpios y baratos.");
                    Set(p.Rows, "Anti-aliasing", "Desactivado", "Máxima nitidez y mínimo coste.");
                    Set(p.Rows, "NVIDIA Reflex", "Activado + Boost", "Menos latencia de clic a disparo.");
                    Set(p.Rows, "Límite de FPS", "0 (ilimitado)", "En CS2 el límite alto reduce el lag de entrada.");
                    // The launch string is stored for Export's launch section and also echoed into
                    // the notes.
                    p.Launch = "-novid -nojoy -high +fps_max 0 +fps_max_ui 120";
                    p.Notes.Add("Opciones de lanzamiento: " + p.Launch);
                    p.Notes.Add("Usa 1280×960 estirado y activa el escalado de pantalla completa en el panel de NVIDIA.");
                    p.Notes.Add("En el panel de NVIDIA: Baja latencia = Ultra y Modo de baja latencia = Activado.");
                    p.Notes.Add("No uses -threads ni -high junto a otros tweaks: puede empeorar el frametime.");
                    break;

                case "minecraft":
                    p.Profile = "Minecraft · FPS destacados";
                    p.Resolution = "1920×1080 (1280×720 con shaders)";
                    // The sandbox rows are dropped entirely and replaced with a Minecraft-specific
                    // list.
                    p.Rows.Clear();
                    Add(p.Rows, "Motor de rendimiento", "Sodium + Lithium (Fabric)", "Sodium multiplica los FPS y Lithium reduce tirones de CPU.");
                    Add(p.Rows, "Distancia de renderizado", "8 chunks", "Cada chunk extra cuesta CPU y RAM; 8 es el punto óptimo.");
                    Add(p.Rows, "Distancia de simulación", "8 chunks", "Mantiene granjas y mobs funcionando sin cargar el CPU.");
                    Add(p.Rows, "Gráficos", "Rápidos", "Desactiva el lote de efectos caros de Java Edition.");
                    Add(p.Rows, "Sombras suaves", "Desactivadas", "El ajuste que más FPS recupera después de Sodium.");
                    Add(p.Rows, "Nubes", "Rápidas o desactivadas", "Las nubes volumétricas cuestan GPU sin aportar nada.");
                    Add(p.Rows, "Partículas", "Mínimas", "Menos partículas en explosiones y aldeas.");
                    Add(p.Rows, "Mipmap", "4x", "Mejora la nitidez de bloques lejanos sin coste.");
                    Add(p.Rows, "V-Sync", "Desactivado", "Reduce la latencia y evita el límite de 60 Hz.");
                    Add(p.Rows, "FPS máximos", "260 o ilimitado", "Aprovecha el monitor y evita el tearing con un límite alto.");
                    // The RAM row depends on installed memory: 24 GB or more gives a 6 GB heap,
                    // less gives 4 GB. Below 12 GB the block after the switch lowers it again to 3
                    // GB.
                    Add(p.Rows, "RAM asignada", hw.RamMb >= 24 * 1024 ? "-Xmx6G" : "-Xmx4G", "Más de 6 GB no mejora Minecraft y puede provocar pausas del GC.");
                    Add(p.Rows, "Java", "Java 21 (64 bits)", "La versión moderna rinde mejor que Java 8.");
                    Add(p.Rows, "Shaders", "Ninguno para máximo FPS", "Complementary o BSL solo si aceptas bajar a 60–90 FPS.");
                    // Uses the same 24 GB threshold as the RAM row, so the launch arguments and
                    // the row agree unless the later low-memory block overrides both.
                    p.Launch = hw.RamMb >= 24 * 1024
                        ? "-Xmx6G -Xms3G -XX:+UseG1GC -XX:+ParallelRefProcEnabled"
                        : "-Xmx4G -Xms2G -XX:+UseG1GC -XX:+ParallelRefProcEnabled";
                    // Minecraft is the only game given ConfigText, so its export is the only one
                    // with a configuration section. Lines end with \n on every platform.
                    p.ConfigText =
                        "graphicsMode:1\n" +
                        "renderDistance:8\n" +
                        "simulationDistance:8\n" +
                        "maxFps:260\n" +
                        "enableVsync:false\n" +
                        "particles:2\n" +
                        "ao:0\n" +
                        "entityShadows:false\n" +
                        "mipmapLevels:4\n" +
                        "guiScale:2\n";
                    p.Notes.Add("Instala Fabric + Sodium + Lithium + FerriteCore. No mezcles OptiFine con Sodium.");
                    p.Notes.Add("En el launcher: Perfil → Editar → Argumentos JVM → pega los argumentos de abajo.");
                    p.Notes.Add("Asigna " + (hw.RamMb >= 24 * 1024 ? "6 GB" : "4 GB") + " de RAM como máximo. Con 16 GB, 4 GB es el punto dulce.");
                    p.Notes.Add("Si usas shaders, baja a 12 chunks y 1280×720; sin shaders, mantén 1080p.");
                    break;

                // Resolution, effects and the FPS cap exist in the competitive base and change in
                // place. The DLSS / FSR row does not exist there, so Set appends it, and the two
                // Add calls append after it.
                case "fortnite":
                    p.Profile = "Fortnite · Modo Rendimiento";
                    Set(p.Rows, "Resolución", "1920×1080", "Con DLSS Calidad puedes mantener 1080p nítido.");
                    Set(p.Rows, "DLSS / FSR", "DLSS Calidad o Rendimiento", "Fortnite escala muy bien con DLSS.");
                    Set(p.Rows, "Efectos y postproceso", "Bajos", "El Modo Rendimiento elimina casi todo el postproceso.");
                    Set(p.Rows, "Límite de FPS", "0 o 240", "El Modo Rendimiento permite FPS muy altos.");
                    Add(p.Rows, "Modo de gráficos", "Rendimiento (Performance Mode)", "Es el ajuste más importante de Fortnite para FPS.");
                    Add(p.Rows, "Resolución 3D", "70–80%", "Baja el coste de GPU manteniendo la interfaz nítida.");
                    p.Notes.Add("Ajustes → Gráficos → Modo de renderizado: Rendimiento. Reinicia el juego.");
                    p.Notes.Add("Desactiva el guardado de repeticiones y las grabaciones del sistema.");
                    break;

                // All of these names exist in the competitive base, so the rows change in place;
                // the stretched resolution replaces both the profile field and the row.
                case "valorant":
                    p.Profile = "VALORANT · Competitivo puro";
                    p.Resolution = "1280×960 estirado (4:3)";
                    Set(p.Rows, "Resolución", p.Resolution, "Resolución clásica de los pros para hitboxes más anchas.");
                    Set(p.Rows, "Sombras", "Bajas", "VALORANT ya es muy legible; las sombras no aportan ventaja.");
                    Set(p.Rows, "Texturas", "Bajas", "Menos ruido visual y más FPS estables.");
                    Set(p.Rows, "Anti-aliasing", "Desactivado", "Nitidez máxima y menos latencia.");
                    Set(p.Rows, "NVIDIA Reflex", "Activado + Boost", "VALORANT lo soporta de forma nativa.");
                    p.Notes.Add("Activa Raw Input Buffer en Ajustes → General → Ratón.");
                    p.Notes.Add("Usa el modo de pantalla completa y desactiva la aceleración del ratón de Windows.");
                    break;

                // Only the FPS cap row changes. The launch options go into a note rather than
                // Launch, so Export prints no launch section for this game.
                case "apex":
                    Set(p.Rows, "Límite de FPS", "190", "Apex tiene un límite interno; 190 evita el bug de físicas a FPS altos.");
                    p.Notes.Add("Opciones de lanzamiento: -novid -preload +fps_max 190");
                    break;

                // The FPS cap and ray tracing rows exist in the open-world base and change in
                // place; the display-mode row is appended with Add.
                case "eldenring":
                    p.Profile = "ELDEN RING · 60 FPS estables";
                    Set(p.Rows, "Límite de FPS", "60", "El juego está bloqueado a 60 FPS por diseño.");
                    Set(p.Rows, "Ray Tracing", "Desactivado", "El RT de Elden Ring es muy caro para una RTX 3050.");
                    Add(p.Rows, "Modo de pantalla", "Pantalla completa", "Evita stutter del compositor.");
                    p.Notes.Add("No fuerces más de 60 FPS: la física y las invocaciones se rompen.");
                    break;

                // DLSS / FSR exists in the open-world base and is edited in place.
                case "cyberpunk":
                    p.Profile = "Cyberpunk · DLSS Calidad";
                    Set(p.Rows, "DLSS / FSR", "DLSS Calidad", "Sin DLSS la RTX 3050 no mantiene 60 FPS en 1080p.");
                    Set(p.Rows, "Densidad de multitud", "Media", "La CPU del 5600G agradece bajar multitud.");
                    p.Notes.Add("Activa DLSS Calidad y desactiva el Ray Tracing. Sube texturas a Alto si la VRAM lo permite.");
                    break;

                // Anti-aliasing exists in the open-world base and changes in place; the advanced
                // graphics row is appended.
                case "gta5":
                    Set(p.Rows, "Anti-aliasing", "FXAA", "El MSAA de GTA V es muy caro; FXAA es suficiente.");
                    Add(p.Rows, "Gráficos avanzados", "Todos desactivados", "La distancia de dibujado extendida hunde los FPS.");
                    p.Notes.Add("Desactiva la escala de resolución y los gráficos avanzados en la pestaña Avanzado.");
                    break;

                // The draw distance and shadow rows exist in the survival base and change in
                // place; two more rows are appended. The launch options appear only as a note.
                case "rust":
                    p.Profile = "Rust · FPS + visibilidad";
                    Set(p.Rows, "Distancia de dibujado", "1500–2000", "Ver jugadores lejos es ventaja real en Rust.");
                    Set(p.Rows, "Sombras", "Desactivadas", "Rust pierde muchos FPS con sombras.");
                    Add(p.Rows, "Calidad de gráficos", "3", "Sube la distancia de dibujado y baja todo lo demás.");
                    Add(p.Rows, "Calidad de objetos", "50–75", "Menos arbustos y piedras pequeñas.");
                    p.Notes.Add("Opciones de lanzamiento: -high -maxMem=8192 -malloc=system");
                    break;

                // Both names exist in the survival base, so the fixed 70% scale replaces the
                // tier-based value set there.
                case "ark":
                    p.Profile = "ARK · Supervivencia exigente";
                    Set(p.Rows, "DLSS / FSR", "Rendimiento", "ARK Ascended necesita reescalado agresivo incluso en 1080p.");
                    Set(p.Rows, "Escala de resolución", "70%", "Sin escala no hay 60 FPS estables.");
                    p.Notes.Add("Opciones de lanzamiento: -norhithread -usecache");
                    break;

                // All three names exist in the sports base, so these rows change in place.
                case "fc25":
                    Set(p.Rows, "Público / gradas", "Bajo", "El público animado consume CPU y GPU.");
                    Set(p.Rows, "Césped / hierba", "Bajo", "El césped 3D es más caro de lo que parece.");
                    Set(p.Rows, "Límite de FPS", "Sin límite / 120", "FC responde mejor sin V-Sync.");
                    p.Notes.Add("Activa el modo de rendimiento si el menú ofrece la opción.");
                    break;

                // The FPS cap exists in the open-world base and changes in place; the MSAA row is
                // appended.
                case "forza5":
                    Set(p.Rows, "Límite de FPS", "120", "Forza funciona muy bien a 120 FPS con la RTX 3050.");
                    Add(p.Rows, "MSAA", "2x", "Suficiente para coches y bordes en movimiento.");
                    p.Notes.Add("Desactiva el trazado de rayos en calidad Extrema: no es viable en una RTX 3050.");
                    break;

                // Extra raid rows are appended after the MMO base rows with Add.
                case "wow":
                    Add(p.Rows, "Calidad de raid", "5–6", "Baja el detalle en raids de 20+ jugadores.");
                    Add(p.Rows, "Sombras", "Bajas", "El mayor gasto de CPU en ciudades.");
                    p.Notes.Add("Activa el modo DirectX 12 y desactiva el suavizado de bordes CMAA en raids.");
                    break;

                // Cleared like the Minecraft case; the shared rows that BuildPreset adds
                // afterwards still follow these three.
                case "amongus":
                    p.Profile = "Ligero · 300 FPS";
                    p.Resolution = "1920×1080";
                    p.Rows.Clear();
                    Add(p.Rows, "Calidad", "Baja", "Among Us no necesita nada más.");
                    Add(p.Rows, "V-Sync", "Desactivado", "Máxima respuesta.");
                    Add(p.Rows, "Límite de FPS", "300", "Aprovecha cualquier monitor.");
                    break;
            }

            // Runs after the switch, so on machines under 12 GB it overrides the Minecraft RAM row
            // and the launch arguments set above. Example: with 8 GB installed, both end as 3 GB
            // heap settings.
            if (g.Id == "minecraft" && hw.RamMb < 12 * 1024)
            {
                // En equipos con poca RAM se reduce la memoria asignada.
                Set(p.Rows, "RAM asignada", "-Xmx3G", "Con 8 GB de RAM no asignes más de 3 GB al juego.");
                p.Launch = "-Xmx3G -Xms1G -XX:+UseG1GC";
            }
        }

        // ------------------------------------------------------------------
        // Exportación
        // ------------------------------------------------------------------

        public static string Export(string id)
        {
            // Writes a readable text version of the preset to a juegos folder under Paths.Root,
            // one file per game id, and returns the file path. A previous export of the same game
            // is overwritten. Throws when the id is unknown.
            lock (Gate)
            {
                GameItem g = FindItem(id);
                if (g == null) throw new InvalidOperationException("Juego no encontrado: " + id);
                HardwareProfile hw = HardwareProfile.Detect();
                PresetData p = BuildPreset(g, hw);
                string dir = Path.Combine(Paths.Root, "juegos");
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(dir);
                // SafeFile keeps the name valid as a file name for ids built from slugs or app
                // ids.
                string file = Path.Combine(dir, SafeFile(g.Id) + ".txt");

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("ZalteVia · Preset de " + g.Name);
                // Rules under each header are 58 characters wide, drawn with = for the title and -
                // for the sections.
                sb.AppendLine(new string('=', 58));
                sb.AppendLine("Hardware : " + hw.Summary);
                sb.AppendLine("Perfil   : " + p.Profile);
                sb.AppendLine("Resolución: " + p.Resolution);
                sb.AppendLine("FPS est. : " + g.FpsLow + "–" + g.FpsHigh);
                sb.AppendLine("Carpeta  : " + g.Path);
                // The executable and config lines are written only when a value is known.
                if (!string.IsNullOrEmpty(g.Exe)) sb.AppendLine("Ejecutable: " + g.Exe);
                if (!string.IsNullOrEmpty(p.ConfigPath)) sb.AppendLine("Config   : " + p.ConfigPath);
                sb.AppendLine();
                sb.AppendLine("AJUSTES DENTRO DEL JUEGO");
                sb.AppendLine(new string('-', 58));
                foreach (PresetRow r in p.Rows)
                {
                    sb.AppendLine("• " + r.Name + ": " + r.Value);
                    // Each reason goes on an indented line below its setting and is omitted when
                    // empty.
                    if (!string.IsNullOrEmpty(r.Why)) sb.AppendLine("  " + r.Why);
                }
                if (!string.IsNullOrEmpty(p.Launch))
                {
                    sb.AppendLine();
                    sb.AppendLine("OPCIONES DE LANZAMIENTO");
                    sb.AppendLine(new string('-', 58));
                    sb.AppendLine(p.Launch);
                }
                if (!string.IsNullOrEmpty(p.ConfigText))
                {
                    sb.AppendLine();
                    // The config header names the config path when known, otherwise the generic
                    // word opciones.
                    sb.AppendLine("ARCHIVO DE CONFIGURACIÓN (" + (string.IsNullOrEmpty(p.ConfigPath) ? "opciones" : p.ConfigPath) + ")");
                    sb.AppendLine(new string('-', 58));
                    sb.AppendLine(p.ConfigText);
                }
                sb.AppendLine();
                sb.AppendLine("NOTAS");
                sb.AppendLine(new string('-', 58));
                foreach (string n in p.Notes) sb.AppendLine("• " + n);
                // Written as UTF-8 without a byte order mark; accented labels and the en dash
                // become multi-byte sequences.
                File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
                Log.Write("Preset exportado: " + file);
                return file;
            }
        }

        /// <summary>
        /// Returns a user-facing message instead of throwing when the stored executable is empty or
        /// has disappeared since the scan. Otherwise it passes the executable path to
        /// Tools.AddGamePreference and returns its result. Throws only for an unknown id.
        /// </summary>
        public static string ApplyGpuPreference(string id)
        {
            lock (Gate)
            {
                GameItem g = FindItem(id);
                if (g == null) throw new InvalidOperationException("Juego no encontrado: " + id);
                if (string.IsNullOrEmpty(g.Exe) || !File.Exists(g.Exe))
                    return "No se encontró el ejecutable del juego. Ábrelo una vez y vuelve a intentarlo.";
                return Tools.AddGamePreference(g.Exe);
            }
        }

        /// <summary>
        /// Any kind other than "config" opens the game folder. Throws for an unknown id or when the
        /// chosen target is empty.
        /// </summary>
        public static void OpenFolder(string id, string kind)
        {
            lock (Gate)
            {
                GameItem g = FindItem(id);
                if (g == null) throw new InvalidOperationException("Juego no encontrado: " + id);
                // "config" uses CfgPath when it exists on disk, otherwise the game folder. Catalog
                // CfgHint values can be relative placeholders that do not exist.
                string target = kind == "config" && (Directory.Exists(g.CfgPath) || File.Exists(g.CfgPath)) ? g.CfgPath : g.Path;
                if (string.IsNullOrEmpty(target)) throw new InvalidOperationException("El juego no tiene una carpeta válida.");
                OpenPath(target);
            }
        }

        /// <summary>
        /// A folder opens directly in Explorer, and a file opens its folder with the file selected.
        /// A path that exists as neither is ignored. Start failures are logged, not thrown.
        /// </summary>
        static void OpenPath(string path)
        {
            try
            {
                if (Directory.Exists(path)) Process.Start("explorer.exe", "\"" + path + "\"");
                else if (File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            catch (Exception ex) { Log.Error("Games.OpenPath", ex); }
        }

        /// <summary>
        /// Case-insensitive lookup in the items of the last scan; a null or empty id returns null.
        /// When no scan has run it starts one, which works inside the callers' lock because C#
        /// locks are reentrant.
        /// </summary>
        static GameItem FindItem(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (itemsCache == null) List(false);
            if (itemsCache == null) return null;
            foreach (GameItem g in itemsCache)
                if (string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase)) return g;
            return null;
        }

        /// <summary>
        /// Items from the last scan in display order. List writes this field and FindItem reads it,
        /// both under Gate.
        /// </summary>
        static List<GameItem> itemsCache;

        /// <summary>
        /// Replaces each run of characters other than letters, digits, dot, underscore and hyphen
        /// with a hyphen, so "a b/c" becomes "a-b-c". Null input becomes "juego", and an empty
        /// result also becomes "juego".
        /// </summary>
        static string SafeFile(string id)
        {
            string s = Regex.Replace(id ?? "juego", "[^A-Za-z0-9._-]+", "-");
            return s.Length == 0 ? "juego" : s;
        }
    }
}
