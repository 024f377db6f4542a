using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace Garrinia
{
    /// <summary>Utilidades que no son tweaks del registro.</summary>
    internal static class Tools
    {
        public static string RestorePoint()
        {
            string ps1 = "try { " +
                " Enable-ComputerRestore -Drive 'C:\\' -ErrorAction Stop; " +
                " Checkpoint-Computer -Description 'ZalteVia - antes de optimizar' -RestorePointType 'MODIFY_SETTINGS' -ErrorAction Stop; " +
                " 'OK'} catch { 'ERR: ' + $_.Exception.Message }";
            // The script prints 'OK' or 'ERR: ' plus the message, so success is read from the text
            // as well as the exit status; the 120000 ms timeout leaves room for a slow checkpoint.
            var r = Cmd.Run("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -Command \"" + ps1 + "\"", 120000);
            string txt = r.Text.Trim();
            // All three tests must pass: the text holds OK, does not start with ERR, and the
            // process reported success.
            if (txt.IndexOf("OK", StringComparison.OrdinalIgnoreCase) >= 0 && !txt.StartsWith("ERR") && r.Ok)
            {
                Log.Write("Punto de restauración creado");
                return "Punto de restauración creado correctamente.";
            }
            Log.Write("RestorePoint: " + txt);
            // The error text is cut to 300 characters so a long PowerShell message does not flood
            // the returned string.
            if (txt.Length > 300) txt = txt.Substring(0, 300);
            // With the ERR prefix stripped and nothing left, the fallback message points at System
            // Protection being off.
            return "No se pudo crear el punto de restauración. " + (txt.Replace("ERR: ", "").Trim().Length > 0 ? txt.Replace("ERR: ", "").Trim() : "La Protección del sistema puede estar desactivada.");
        }

        /// <summary>
        /// Returns a dictionary with mb, files and failed; for example, 5242880 freed bytes gives
        /// mb = 5.0.
        /// </summary>
        public static object CleanTemp()
        {
            long freed = 0; int files = 0; int failed = 0;
            var dirs = new List<string>();
            dirs.Add(Path.GetTempPath());
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"));
            for (int i = 0; i < dirs.Count; i++)
            {
                string d = dirs[i];
                try
                {
                    // A missing folder is skipped; its subfolders join the list, so an error while
                    // listing one folder skips only that folder.
                    if (!Directory.Exists(d)) continue;
                    dirs.AddRange(Directory.GetDirectories(d));
                    foreach (string f in Directory.GetFiles(d))
                    {
                        try
                        {
                            // The size is read before deleting, so freed counts only files that
                            // were actually removed.
                            long len = new FileInfo(f).Length;
                            // Clearing read-only and other attributes lets File.Delete remove
                            // files it would otherwise refuse.
                            File.SetAttributes(f, FileAttributes.Normal);
                            File.Delete(f);
                            // A locked or denied file lands in the catch and only raises failed.
                            freed += len; files++;
                        }
                        catch { failed++; }
                    }
                }
                catch { }
            }
            // The recycle bin result is ignored and its size is not counted in freed.
            Cmd.Run("powershell.exe", "-NoProfile -Command \"Clear-RecycleBin -Force -ErrorAction SilentlyContinue\"", 60000);
            Log.Write("Limpieza temporal: " + Math.Round(freed / 1048576.0, 1) + " MB, " + files + " archivos");
            var res = new Dictionary<string, object>();
            res["mb"] = Math.Round(freed / 1048576.0, 1);
            res["files"] = files;
            res["failed"] = failed;
            return res;
        }

        public static string FlushDns()
        {
            var r = Cmd.Run("ipconfig.exe", "/flushdns", 20000);
            Log.Write("flushdns -> " + r.Code);
            return r.Ok ? "Caché DNS vaciada." : "No se pudo vaciar la caché DNS.";
        }

        /// <summary>Cambia el DNS de todos los adaptadores activos por WMI.</summary>
        public static object SetDns(string mode)
        {
            int changed = 0;
            // Any mode other than the three names leaves servers null, which resets the adapters
            // to automatic DNS.
            string[] servers = null;
            if (mode == "cloudflare") servers = new[] { "1.1.1.1", "1.0.0.1" };
            else if (mode == "google") servers = new[] { "8.8.8.8", "8.8.4.4" };
            else if (mode == "quad9") servers = new[] { "9.9.9.9", "149.112.112.112" };

            try
            {
                // Only adapters with IP enabled are changed; disabled or unbound adapters are left
                // as they are.
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = True"))
                {
                    foreach (ManagementObject nic in searcher.Get())
                    {
                        try
                        {
                            ManagementBaseObject p = nic.GetMethodParameters("SetDNSServerSearchOrder");
                            p["DNSServerSearchOrder"] = servers; // null = automático (DHCP)
                            ManagementBaseObject res = nic.InvokeMethod("SetDNSServerSearchOrder", p, null);
                            object rv = res["ReturnValue"];
                            // changed counts only adapters whose WMI call returned 0; a failure on
                            // one adapter does not stop the others.
                            if (rv != null && Convert.ToInt32(rv) == 0) changed++;
                        }
                        catch (Exception ex) { Log.Error("SetDns adapter", ex); }
                    }
                }
            }
            catch (Exception ex) { Log.Error("SetDns", ex); }
            Log.Write("DNS " + mode + " en " + changed + " adaptadores");
            var result = new Dictionary<string, object>();
            result["changed"] = changed;
            // A null mode is reported as auto, matching the null server list.
            result["mode"] = mode ?? "auto";
            return result;
        }

        public static string DefenderExclusion(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                return "Selecciona una carpeta válida.";
            // Single quotes are doubled so the path stays inside the PowerShell single-quoted
            // string.
            string esc = path.Replace("'", "''");
            var r = Cmd.Run("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -Command \"try { Add-MpPreference -ExclusionPath '" + esc + "' -ErrorAction Stop; 'OK' } catch { 'ERR: ' + $_.Exception.Message }\"", 60000);
            Log.Write("Defender exclusion " + path + " -> " + r.Text.Trim());
            // Success is read from the script output in the same way as RestorePoint; any other
            // result is shown as a Defender block.
            if (r.Text.IndexOf("OK", StringComparison.OrdinalIgnoreCase) >= 0 && !r.Text.StartsWith("ERR"))
                return "Carpeta excluida del antivirus: " + path;
            return "Windows Defender bloqueó el cambio (Protección contra alteraciones).";
        }

        /// <summary>Preferencia de GPU de alto rendimiento para el ejecutable de un programa concreto.</summary>
        public static string AddGamePreference(string exePath)
        {
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                return "Selecciona un ejecutable válido.";
            try
            {
                // The value name is the full executable path; GpuPreference=2 selects the
                // high-performance GPU for it.
                Regx.Write("HKCU", "Software\\Microsoft\\DirectX\\UserGpuPreferences", exePath, "string", "GpuPreference=2;");
                Log.Write("GPU preference high performance: " + exePath);
                return "Alto rendimiento aplicado a " + Path.GetFileName(exePath);
            }
            catch (Exception ex) { return "No se pudo aplicar: " + ex.Message; }
        }

        /// <summary>
        /// Any which other than backups or logs opens the root folder; the folder is created first
        /// so Explorer has a target.
        /// </summary>
        public static void OpenFolder(string which)
        {
            try
            {
                string dir = Paths.Root;
                if (which == "backups") dir = Paths.Backups;
                else if (which == "logs") dir = Paths.Logs;
                Directory.CreateDirectory(dir);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch (Exception ex) { Log.Error("OpenFolder", ex); }
        }

        public static void OpenAfterburner()
        {
            string[] candidates = {
                @"C:\Program Files (x86)\MSI Afterburner\MSIAfterburner.exe",
                @"C:\Program Files\MSI Afterburner\MSIAfterburner.exe"
            };
            foreach (string c in candidates)
            {
                if (File.Exists(c))
                {
                    // If starting one candidate throws, the next one is tried; return runs only
                    // after a successful start.
                    try { System.Diagnostics.Process.Start(c); } catch { continue; }
                    return;
                }
            }
            // When neither fixed path exists, the shell is asked to start the program by name.
            Cmd.Run("cmd.exe", "/c start \"\" \"msi afterburner\"", 5000);
        }
    }
}
