using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

// The jobs share the registry, the data folder and static caches.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garrinia.Tests
{
    static class H
    {
        /// <summary>
        /// Runs one job through the bridge's dispatch, as the page sends it (single quotes stand
        /// for double quotes).
        /// </summary>
        public static object Run(string json, MainForm form = null)
        {
            Dictionary<string, object> m = Js.Obj(json.Replace('\'', '"'));
            return Bridge.Run(form, Js.GetS(m, "cmd", ""), m);
        }

        public static Dictionary<string, object> Obj(object o) { return (Dictionary<string, object>)o; }

        static string StubState { get { return Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".local/share/ZalteVia-stubs"); } }

        /// <summary>What the stand-ins for Windows programs have recorded so far.</summary>
        public static string HostLog
        {
            get { string f = Path.Combine(StubState, "host.log"); return File.Exists(f) ? File.ReadAllText(f) : ""; }
        }

        /// <summary>Waits for a program that the code started without waiting to record its call.</summary>
        public static void AssertLogged(string call)
        {
            for (int i = 0; i < 100 && !HostLog.Contains(call); i++) System.Threading.Thread.Sleep(100);
            Assert.Contains(call, HostLog);
        }

        public static string PowerScheme { get { return File.ReadAllText(Path.Combine(StubState, "powercfg.scheme")).Trim(); } }

        /// <summary>The WMI stand-in's repository, next to its assembly.</summary>
        public static string WmiFile { get { return Path.Combine(Path.GetDirectoryName(typeof(System.Management.ManagementObject).Assembly.Location), "wmi.json"); } }

        public static void Gpus(params string[] names)
        {
            File.WriteAllText(WmiFile, Js.Str(new Dictionary<string, object>
            {
                { "Win32_VideoController", Array.ConvertAll(names, n => (object)new Dictionary<string, object> { { "Name", n } }) },
                { "Win32_ComputerSystem", new object[] { new Dictionary<string, object> { { "TotalPhysicalMemory", 17179869184L } } } },
                { "Win32_NetworkAdapterConfiguration", new object[]
                    {
                        Nic(1, true), Nic(2, true), Nic(3, false)
                    } }
            }));
        }

        static object Nic(int index, bool enabled)
        {
            return new Dictionary<string, object> { { "Index", index }, { "IPEnabled", enabled }, { "DNSServerSearchOrder", null } };
        }

        public static string TempDir()
        {
            string d = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "work", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        struct CapHeader { public uint Version; public int Pid; }
        struct CapData { public uint Effective, Permitted, Inheritable; }
        [DllImport("libc")] static extern int capget(ref CapHeader header, [Out] CapData[] data);
        [DllImport("libc")] static extern int capset(ref CapHeader header, CapData[] data);
        [DllImport("libc", EntryPoint = "chmod")] public static extern int Chmod(string path, uint mode);

        /// <summary>Runs a step on this thread without root's right to read and write any file, as a plain user runs it.</summary>
        public static T AsAPlainUser<T>(Func<T> step)
        {
            var header = new CapHeader { Version = 0x20080522 };
            var caps = new CapData[2];
            capget(ref header, caps);
            uint effective = caps[0].Effective;
            caps[0].Effective &= ~6u; // CAP_DAC_OVERRIDE, CAP_DAC_READ_SEARCH
            capset(ref header, caps);
            try { return step(); }
            finally { caps[0].Effective = effective; capset(ref header, caps); }
        }
    }
}
