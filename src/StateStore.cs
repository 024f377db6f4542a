/*
 * Keeps the session state in a JSON file at Paths.StateFile between runs. Both Load and Save log
 * their errors and swallow them, so a missing or unreadable file just means there is no saved
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Garrinia
{
    /// <summary>Estado de la sesion guardado entre ejecuciones. Los tiempos son segundos Unix (UTC).</summary>
    internal class SessionState
    {
        public string User;
        public string KeyMask;
        public string Hwid;
        public long ActivatedUtc;
        public long LastSeenUtc;
        public int LastDay;
    }

    internal static class StateStore
    {
        /// <summary>
        /// Returns null when the file is missing or cannot be read as a state object.
        /// </summary>
        public static SessionState Load()
        {
            try
            {
                if (!File.Exists(Paths.StateFile)) return null;
                Dictionary<string, object> d = Js.Obj(File.ReadAllText(Paths.StateFile, Encoding.UTF8));
                // An empty JSON object counts as no saved state.
                if (d.Count == 0) return null;
                // A missing field falls back to an empty string or zero instead of failing the
                // load.
                return new SessionState
                {
                    User = Js.GetS(d, "User", ""),
                    KeyMask = Js.GetS(d, "KeyMask", ""),
                    Hwid = Js.GetS(d, "Hwid", ""),
                    ActivatedUtc = Js.GetL(d, "ActivatedUtc", 0),
                    LastSeenUtc = Js.GetL(d, "LastSeenUtc", 0),
                    LastDay = Js.GetI(d, "LastDay", 0)
                };
            }
            catch (Exception ex) { Log.Error("StateStore.Load", ex); return null; }
        }

        public static void Save(SessionState st)
        {
            try
            {
                // Paths.Ensure is called before every write. A failed write is only logged, and
                // the caller is not told.
                Paths.Ensure();
                File.WriteAllText(Paths.StateFile, Js.Str(st), Encoding.UTF8);
            }
            catch (Exception ex) { Log.Error("StateStore.Save", ex); }
        }
    }
}
