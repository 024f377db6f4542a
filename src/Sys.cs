using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;

namespace Garrinia
{
    /// <summary>Información del sistema y gestión de servicios / procesos.</summary>
    internal static class Sys
    {
        /// <summary>
        /// Returns installed RAM in kilobytes; RamMb falls back to WMI when this fails or reports
        /// zero.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern bool GetPhysicallyInstalledSystemMemory(out long totalMemoryInKilobytes);
        [DllImport("kernel32.dll")] private static extern ulong GetTickCount64();

        public static bool IsAdmin
        {
            get
            {
                try
                {
                    var id = WindowsIdentity.GetCurrent();
                    var wp = new WindowsPrincipal(id);
                    return wp.IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch { return false; }
            }
        }

        public static int Build
        {
            get
            {
                try
                {
                    // The CurrentBuild registry value is read first; the Environment version is
                    // only a fallback when it cannot be parsed.
                    object b = Regx.Read("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild").Value;
                    int v; if (int.TryParse(Convert.ToString(b), out v)) return v;
                }
                catch { }
                return Environment.OSVersion.Version.Build;
            }
        }

        /// <summary>
        /// Build 22000 is the first Windows 11 build, so this check does not depend on the reported
        /// 10.0 version.
        /// </summary>
        public static bool IsWin11 { get { return Build >= 22000; } }

        public static string OsName
        {
            get
            {
                // Windows 11 sigue informando de la versión 10.0 en la mayoría de casos, hay que mirar el build.
                if (IsWin11) return "Windows 11";
                return "Windows 10";
            }
        }

        public static string OsEdition
        {
            get
            {
                try
                {
                    string p = Convert.ToString(Regx.Read("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName").Value);
                    // The product name loses its Windows 10 or 11 prefix so only the edition
                    // remains; an empty result becomes "Windows".
                    p = (p ?? "").Replace("Windows 10", "").Replace("Windows 11", "").Trim();
                    return p.Length == 0 ? "Windows" : p;
                }
                catch { return "Windows"; }
            }
        }

        public static string OsVersionLabel
        {
            get
            {
                string display = ""; string ubr = "";
                try { display = Convert.ToString(Regx.Read("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion").Value); } catch { }
                try { ubr = Convert.ToString(Regx.Read("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR").Value); } catch { }
                string b = Build.ToString();
                // UBR is the patch revision, so build 22631 with UBR 3007 shows as 22631.3007.
                if (!string.IsNullOrEmpty(ubr)) b = b + "." + ubr;
                return (string.IsNullOrEmpty(display) ? "" : display + " · ") + "build " + b;
            }
        }

        public static string OsArch { get { return Environment.Is64BitOperatingSystem ? "x64" : "x86"; } }

        public static string CpuName
        {
            get
            {
                try
                {
                    object v = Regx.Read("HKLM", @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString").Value;
                    string s = Convert.ToString(v);
                    return string.IsNullOrEmpty(s) ? "CPU desconocida" : s.Trim();
                }
                catch { return "CPU desconocida"; }
            }
        }

        public static long RamMb
        {
            get
            {
                long kb;
                // 16777216 KB divided by 1024 gives 16384 MB.
                try { if (GetPhysicallyInstalledSystemMemory(out kb) && kb > 0) return kb / 1024; }
                catch { }
                try
                {
                    using (var s = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                    {
                        foreach (ManagementObject o in s.Get())
                        {
                            object v = o["TotalPhysicalMemory"];
                            // WMI reports total physical memory in bytes, which is divided down to
                            // MB; this value is a little below the installed size.
                            if (v != null) return Convert.ToInt64(v) / (1024L * 1024L);
                        }
                    }
                }
                catch { }
                // 0 means neither source worked, and Info then shows it as "0 MB".
                return 0;
            }
        }

        public static string GpuName
        {
            get
            {
                List<string> gpus = GpuNames;
                if (gpus.Count == 0) return "GPU desconocida";
                // Una gráfica dedicada + la integrada del procesador: las dos aparecen, como hace el Administrador de tareas.
                return string.Join(" + ", gpus.ToArray());
            }
        }

        public static List<string> GpuNames
        {
            get
            {
                var list = new List<string>();
                try
                {
                    using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    {
                        foreach (ManagementObject o in s.Get())
                        {
                            string n = Convert.ToString(o["Name"]).Trim();
                            // Duplicate names are skipped so identical adapters appear once.
                            if (!string.IsNullOrEmpty(n) && !list.Contains(n)) list.Add(n);
                        }
                    }
                }
                catch { }
                return list;
            }
        }

        public static string Uptime
        {
            get
            {
                try
                {
                    // GetTickCount64 counts milliseconds since boot and does not wrap after 49
                    // days as GetTickCount does.
                    ulong ms = GetTickCount64();
                    TimeSpan t = TimeSpan.FromMilliseconds(ms);
                    // 90000000 ms is 1 day and 1 hour, so it shows "1d 1h"; under a day it shows
                    // hours and minutes.
                    if (t.TotalDays >= 1) return string.Format("{0}d {1}h", (int)t.TotalDays, t.Hours);
                    return string.Format("{0}h {1}m", (int)t.TotalHours, t.Minutes);
                }
                catch { return "—"; }
            }
        }

        // ---------------------------------------------------------------------
        // JSON
        public static object Info()
        {
            var d = new Dictionary<string, object>();
            d["os"] = OsName;
            d["osEdition"] = OsEdition;
            d["osVersion"] = OsVersionLabel;
            d["build"] = Build;
            d["isWin11"] = IsWin11;
            d["arch"] = OsArch;
            d["cpu"] = CpuName;
            d["cores"] = Environment.ProcessorCount;
            d["gpu"] = GpuName;
            d["ramMb"] = RamMb;
            // RAM of 1024 MB or more is shown in GB with one decimal, for example 16384 becomes
            // "16 GB".
            d["ram"] = (RamMb >= 1024 ? Math.Round(RamMb / 1024.0, 1) + " GB" : RamMb + " MB");
            d["machine"] = Environment.MachineName;
            d["user"] = Environment.UserName;
            d["admin"] = IsAdmin;
            d["uptime"] = Uptime;
            d["hwid"] = Hwid.Value;
            d["appVersion"] = AppInfo.Version;
            d["root"] = Paths.Root;

            try
            {
                var di = new System.IO.DriveInfo("C");
                // 1073741824 is 2^30, so these figures are GiB labelled as GB.
                d["diskFree"] = Math.Round(di.AvailableFreeSpace / 1073741824.0, 1) + " GB libres";
                d["diskTotal"] = Math.Round(di.TotalSize / 1073741824.0, 0) + " GB";
            }
            catch { d["diskFree"] = "—"; d["diskTotal"] = "—"; }
            return d;
        }

        // ---------------------------------------------------------------------
        // Servicios
        // ---------------------------------------------------------------------
        // Servicios que NUNCA se deben tocar aunque estén en la lista blanca de perfiles
        static readonly HashSet<string> ProtectedServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RpcSs", "RpcEptMapper", "DcomLaunch", "LSM", "Power", "PlugPlay", "EventLog",
            "Schedule", "ProfSvc", "UserManager", "SamSs", "Winmgmt", "CryptSvc", "Dnscache",
            "Dhcp", "Nsi", "netprofm", "NlaSvc", "Audiosrv", "AudioEndpointBuilder", "Themes",
            "gpsvc", "BrokerInfrastructure", "SystemEventsBroker", "StateRepository", "AppXSvc",
            "ClipSVC", "CoreMessaging", "TextInputManagementService", "Wcmsvc", "WlanSvc",
            "WpnService", "WpnUserService", "SecurityHealthService", "mpssvc", "BFE",
            "LanmanWorkstation", "LanmanServer", "TermService", "W32Time", "DsmSvc",
            "DeviceAssociationService", "DeviceInstall", "DevicesFlowUserSvc", "TokenBroker",
            "ShellHWDetection", "StorSvc", "WudfSvc", "Sens", "SSDPSRV", "upnphost",
            "WdiServiceHost", "WdiSystemHost", "TrustedInstaller", "WinDefend", "WdNisSvc",
            "Sense", "MDCoreSvc", "SgrmBroker", "KeyIso", "VaultSvc", "EFS", "seclogon",
            "LanmanWorkstation", "napagent", "IKEEXT", "PolicyAgent", "WinHttpAutoProxySvc",
            "iphlpsvc", "NcaSvc", "NcbService", "Netman", "nsi", "netprofm", "PcaSvc"
        };

        /// <summary>
        /// This list only sets the safe flag on each row; the protected list alone is what blocks a
        /// change.
        /// </summary>
        static readonly HashSet<string> SafeToDisable = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DiagTrack", "dmwappushservice", "WSearch", "SysMain", "XblAuthManager", "XblGameSave",
            "XboxNetApiSvc", "XboxGipSvc", "Spooler", "Fax", "MapsBroker", "WMPNetworkSvc",
            "RetailDemo", "PhoneSvc", "AJRouter", "AssignedAccessManagerSvc", "DusmSvc", "lfsvc",
            "SDRSVC", "SharedAccess", "TrkWks", "WpcMonSvc", "diagnosticshub.standardcollector.service",
            "RemoteRegistry", "WerSvc", "WbioSrvc", "wisvc", "NaturalAuthentication", "SEMgrSvc",
            "TabletInputService", "WalletService", "MessagingService", "GarminService", "bthserv",
            "PushToInstall", "WpnService", "stisvc", "SNMPTRAP", "WEPHOSTSVC", "WMPNetworkSvc",
            "icssvc", "PrintNotify", "PrintWorkflowUserSvc", "DPS", "WdiServiceHost"
        };

        public static bool IsServiceProtected(string name)
        {
            // A null name is looked up as empty, so it never matches and never throws.
            return ProtectedServices.Contains(name ?? "");
        }

        public static bool IsServiceSafe(string name)
        {
            return SafeToDisable.Contains(name ?? "");
        }

        public static int GetServiceStart(string name)
        {
            try
            {
                // A missing service or value reads as null, and -1 signals that the start type
                // could not be read.
                object v = Regx.Read("HKLM", @"SYSTEM\CurrentControlSet\Services\" + name, "Start").Value;
                return v == null ? -1 : Convert.ToInt32(v);
            }
            catch { return -1; }
        }

        public static List<object> Services()
        {
            var res = new List<object>();
            try
            {
                // Estado en vivo
                var states = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    // Live status comes from the service controller and is joined by name;
                    // registry entries without status are shown as Unknown.
                    ServiceController[] all = ServiceController.GetServices();
                    foreach (ServiceController sc in all)
                    {
                        try { states[sc.ServiceName] = sc.Status.ToString(); }
                        catch { }
                    }
                }
                catch (Exception ex) { Log.Error("Services status", ex); }

                foreach (string name in Regx.SubKeys("HKLM", @"SYSTEM\CurrentControlSet\Services"))
                {
                    try
                    {
                        RegVal tv = Regx.Read("HKLM", @"SYSTEM\CurrentControlSet\Services\" + name, "Type");
                        // Type 0x10 is own process and 0x20 is shared process; everything else,
                        // including drivers, is skipped.
                        int type = tv.Exists ? Convert.ToInt32(tv.Value) : 0;
                        // 0x1 driver, 0x2 file system driver, 0x8 recognizer: fuera, no interesan aquí.
                        if (type == 1 || type == 2 || type == 8) continue;
                        // Win32Own o Win32Shared
                        if ((type & 0x10) == 0 && (type & 0x20) == 0) continue;

                        RegVal sv = Regx.Read("HKLM", @"SYSTEM\CurrentControlSet\Services\" + name, "Start");
                        if (!sv.Exists) continue;
                        int start = Convert.ToInt32(sv.Value);
                        // 0 = Boot, 1 = System, no tocar
                        if (start == 0 || start == 1) continue;

                        string display = Convert.ToString(Regx.Read("HKLM", @"SYSTEM\CurrentControlSet\Services\" + name, "DisplayName").Value);
                        if (string.IsNullOrEmpty(display)) display = name;

                        string state;
                        if (!states.TryGetValue(name, out state)) state = "Unknown";

                        var row = new Dictionary<string, object>();
                        row["name"] = name;
                        row["display"] = display.Trim();
                        row["start"] = start;
                        // A service that is starting still counts as running.
                        row["running"] = (state == "Running" || state == "StartPending");
                        row["state"] = state;
                        row["protected"] = IsServiceProtected(name);
                        row["safe"] = IsServiceSafe(name);
                        res.Add(row);
                    }
                    catch { }
                }
            }
            catch (Exception ex) { Log.Error("Services", ex); }

            // Rows are sorted by display name without regard to case; every row comes from this
            // method, so the casts are not null.
            res.Sort(delegate (object a, object b)
            {
                var da = a as Dictionary<string, object>;
                var db = b as Dictionary<string, object>;
                string na = Convert.ToString(da["display"]);
                string nb = Convert.ToString(db["display"]);
                return string.Compare(na, nb, StringComparison.OrdinalIgnoreCase);
            });
            return res;
        }

        public static bool SetServiceStart(string name, int start, out string error)
        {
            error = null;
            // Quotes and backslashes are rejected because the name is put into a registry path and
            // a quoted sc.exe argument.
            if (string.IsNullOrEmpty(name) || name.IndexOf('"') >= 0 || name.IndexOf('\\') >= 0) { error = "Servicio no válido."; return false; }
            // Only disabling (4) is blocked for protected services; other start types are still
            // allowed for them.
            if (IsServiceProtected(name) && start == 4)
            {
                error = "Este servicio es crítico para Windows y no se puede desactivar.";
                return false;
            }
            int current = GetServiceStart(name);
            if (current < 0) { error = "No se pudo leer el servicio."; return false; }

            // Seguro para el ledger
            // The current value is saved to the ledger before writing, so the change can be
            // reverted.
            Ledger.PushService(name, current, "ajuste manual de servicio");

            if (!Regx.Write("HKLM", @"SYSTEM\CurrentControlSet\Services\" + name, "Start", "dword", start))
            {
                error = "Windows bloqueó el cambio (servicio protegido).";
                return false;
            }
            // Parar el servicio si se desactiva, o si pasa a manual y no es crítico
            if (start == 4 || (start == 3 && !IsServiceProtected(name)))
            {
                CmdResult r = Cmd.Run("sc.exe", "stop \"" + name + "\"", 12000);
                Log.Write("sc stop " + name + " -> " + r.Code + " " + r.Text.Trim());
            }
            else if (start == 2)
            {
                Cmd.Run("sc.exe", "start \"" + name + "\"", 12000);
            }
            Log.Write("Servicio " + name + ": " + current + " -> " + start);
            return true;
        }

        // ---------------------------------------------------------------------
        // Procesos
        // ---------------------------------------------------------------------
        public static List<object> Processes()
        {
            var list = new List<object>();
            try
            {
                var procs = Process.GetProcesses();
                foreach (Process p in procs)
                {
                    try
                    {
                        // PIDs 0 and 4 are the Idle and System processes, which have no usable
                        // window and cannot be changed.
                        if (p.Id <= 4) continue;
                        string title = p.MainWindowTitle;
                        // Only processes with a main window are listed.
                        if (string.IsNullOrEmpty(title)) continue;
                        var row = new Dictionary<string, object>();
                        row["pid"] = p.Id;
                        row["name"] = p.ProcessName;
                        row["title"] = (title.Length > 90 ? title.Substring(0, 90) + "…" : title);
                        row["ram"] = Math.Round(p.WorkingSet64 / 1048576.0, 0);
                        // Reading PriorityClass throws for processes that cannot be opened, and
                        // the catch then skips them.
                        row["priority"] = p.PriorityClass.ToString();
                        list.Add(row);
                    }
                    catch { }
                    finally { try { p.Dispose(); } catch { } }
                }
            }
            catch (Exception ex) { Log.Error("Processes", ex); }

            list.Sort(delegate (object a, object b)
            {
                var da = a as Dictionary<string, object>;
                var db = b as Dictionary<string, object>;
                return Convert.ToDouble(db["ram"]).CompareTo(Convert.ToDouble(da["ram"]));
            });
            // Processes are sorted by working set, largest first, and capped at 60 rows.
            if (list.Count > 60) list = list.GetRange(0, 60);
            return list;
        }

        public static bool SetProcessPriority(int pid, string level, out string error)
        {
            error = null;
            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    // An unknown or null level falls back to High.
                    ProcessPriorityClass pc = ProcessPriorityClass.High;
                    switch ((level ?? "").ToLowerInvariant())
                    {
                        case "normal": pc = ProcessPriorityClass.Normal; break;
                        case "above": pc = ProcessPriorityClass.AboveNormal; break;
                        case "high": pc = ProcessPriorityClass.High; break;
                        // RealTime requires the increase-priority privilege; without it Windows
                        // may quietly set High instead.
                        case "realtime": pc = ProcessPriorityClass.RealTime; break;
                    }
                    p.PriorityClass = pc;
                    Log.Write("Prioridad " + p.ProcessName + " (" + pid + ") -> " + pc);
                    return true;
                }
            }
            catch (Exception ex) { error = "No se pudo cambiar la prioridad: " + ex.Message; return false; }
        }

        public static void Reboot(int seconds)
        {
            Cmd.Run("shutdown.exe", "/r /t " + seconds + " /c \"ZalteVia: reiniciando para aplicar los cambios\"", 8000);
        }
    }
}
