/*
 * Keeps an on-disk JSON ledger of the changes made under each tweak id, so that each application
 * can be undone later. Push records the prior state of registry values, service Start settings or
 * undo commands as a new stack level. Revert pops the newest level and replays its actions
 * backwards through Regx and Cmd, and RevertAll drains every stack. Each public operation rereads
 * and rewrites the whole file under one lock, so no parsed state is kept between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Garrinia
{
    // Cada cambio aplicado se guarda aqui con suficiente informacion para su
    // reversion.
    class ActionRecord
    {
        public string Kind; // "reg" | "svc" | "cmd"
        public string Hive, Path, Name;
        /// <summary>
        /// True when the registry value was present before the change; on restore, false here
        /// deletes the value instead of writing Value back.
        /// </summary>
        public bool Exists;
        /// <summary>
        /// Type name as understood by Regx.KindFromName, such as dword or multistring.
        /// </summary>
        public string RKind;
        public object Value;
        public string Service;
        /// <summary>
        /// Previous Start value of Service. A negative value, which is also the default when the
        /// key is absent from the file, makes restore skip the service.
        /// </summary>
        public int Start;
        /// <summary>
        /// Shell command run through cmd.exe /c when a cmd action is undone.
        /// </summary>
        public string RevertCommand;
        public string Note;
    }

    /// <summary>
    /// Mirrors the at, note and actions keys of one stored level.
    /// </summary>
    class LedgerEntry
    {
        public string At;
        public string Note;
        public List<ActionRecord> Actions = new List<ActionRecord>();
    }

    static class Ledger
    {
        /// <summary>
        /// Serializes every read-modify-write of the ledger file within this process.
        /// </summary>
        static readonly object Gate = new object();

        // Formato en disco: { "items": { "ajuste-id": [ {at, note, actions:[...]}, ... ] } }
        // Cada ajuste guarda una LISTA de estados anteriores (pila). Asi dos
        // aplicaciones del mismo ajuste no se pisan una backup con la otra.

        static Dictionary<string, object> LoadRaw()
        {
            // A missing file and a file that does not parse both give an empty map with no items
            // key. Push combines that missing key with the file's existence to refuse overwriting
            // a file it could not read.
            try
            {
                if (!File.Exists(Paths.LedgerFile)) return new Dictionary<string, object>();
                string json = File.ReadAllText(Paths.LedgerFile, Encoding.UTF8);
                return Js.Obj(json);
            }
            catch (Exception ex) { Log.Error("Ledger.Load", ex); return new Dictionary<string, object>(); }
        }

        /// <summary>
        /// Guarantees that raw holds a dictionary under items, replacing an absent or
        /// non-dictionary value. Changes made through the returned map are therefore written out by
        /// SaveRaw.
        /// </summary>
        static Dictionary<string, object> ItemsMap(Dictionary<string, object> raw)
        {
            if (!raw.ContainsKey("items") || raw["items"] == null)
            {
                Dictionary<string, object> empty = new Dictionary<string, object>();
                raw["items"] = empty;
                return empty;
            }
            Dictionary<string, object> items = raw["items"] as Dictionary<string, object>;
            if (items == null)
            {
                items = new Dictionary<string, object>();
                raw["items"] = items;
            }
            return items;
        }

        // Las listas leidas del JSON llegan como arrays; se pasan a List<object>.
        static List<object> AsList(object value)
        {
            // An existing List<object> is returned as is, and any other IList is copied. That copy
            // is why callers store the list back into items after changing it. Values that are not
            // lists give null.
            List<object> list = value as List<object>;
            if (list != null) return list;
            IList src = value as IList;
            if (src == null) return null;
            list = new List<object>();
            foreach (object o in src) list.Add(o);
            return list;
        }

        /// <summary>
        /// Creates the folders first, and rethrows after logging so that a failed save reaches the
        /// caller of Push or Revert.
        /// </summary>
        static void SaveRaw(Dictionary<string, object> raw)
        {
            try
            {
                Paths.Ensure();
                File.WriteAllText(Paths.LedgerFile, Js.Str(raw), Encoding.UTF8);
            }
            catch (Exception ex) { Log.Error("Ledger.Save", ex); throw; }
        }

        /// <summary>
        /// A null or empty action list records nothing, and a null note falls back to the tweak id.
        /// </summary>
        public static void Push(string tweakId, string note, List<ActionRecord> actions)
        {
            if (actions == null || actions.Count == 0) return;
            lock (Gate)
            {
                Dictionary<string, object> raw = LoadRaw();
                // A file that did not read as a ledger is kept, not written over.
                if (!raw.ContainsKey("items") && File.Exists(Paths.LedgerFile))
                    throw new InvalidOperationException("No se pudo leer el archivo de copias de seguridad; no se sobrescribe.");
                Dictionary<string, object> items = ItemsMap(raw);
                List<object> stack = items.ContainsKey(tweakId) ? AsList(items[tweakId]) : null;
                if (stack == null) stack = new List<object>();
                // Stored back because AsList may have returned a copy of the parsed array.
                items[tweakId] = stack;
                Dictionary<string, object> entry = new Dictionary<string, object>();
                // Zero-padded, year-first local time, so comparing these strings ordinally orders
                // them in time; List relies on this for sorting.
                entry["at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                entry["note"] = note ?? tweakId;
                List<object> acts = new List<object>();
                foreach (ActionRecord a in actions) acts.Add(SerializeAction(a));
                entry["actions"] = acts;
                stack.Add(entry);
                SaveRaw(raw);
            }
        }

        // Guarda el valor del Start de un servicio antes de cambiarlo.
        public static void PushService(string name, int previousStart, string note)
        {
            // Records one svc action under the id manual-svc- plus the service name, for example
            // manual-svc-Spooler, so it reverts like any tweak.
            ActionRecord a = new ActionRecord();
            a.Kind = "svc";
            a.Service = name;
            a.Start = previousStart;
            List<ActionRecord> list = new List<ActionRecord>();
            list.Add(a);
            Push("manual-svc-" + name, note, list);
        }

        /// <summary>
        /// Every field is written whatever the kind, and the keys here must stay in step with
        /// DeserializeAction.
        /// </summary>
        static Dictionary<string, object> SerializeAction(ActionRecord a)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["kind"] = a.Kind;
            d["hive"] = a.Hive;
            d["path"] = a.Path;
            d["name"] = a.Name;
            d["exists"] = a.Exists;
            d["rkind"] = a.RKind;
            d["value"] = a.Value;
            d["service"] = a.Service;
            d["start"] = a.Start;
            d["revert"] = a.RevertCommand;
            d["note"] = a.Note;
            return d;
        }

        /// <summary>
        /// Absent keys fall back to defaults: rkind becomes string, and start becomes -1, which
        /// RestoreAction treats as nothing to restore. Value is kept exactly as parsed, whether a
        /// number, a string or an array.
        /// </summary>
        static ActionRecord DeserializeAction(Dictionary<string, object> d)
        {
            return new ActionRecord
            {
                Kind = Js.GetS(d, "kind", ""),
                Hive = Js.GetS(d, "hive", ""),
                Path = Js.GetS(d, "path", ""),
                Name = Js.GetS(d, "name", ""),
                Exists = Js.GetB(d, "exists", false),
                RKind = Js.GetS(d, "rkind", "string"),
                Value = d.ContainsKey("value") ? d["value"] : null,
                Service = Js.GetS(d, "service", ""),
                Start = Js.GetI(d, "start", -1),
                RevertCommand = Js.GetS(d, "revert", ""),
                Note = Js.GetS(d, "note", "")
            };
        }

        // Devuelve true si el ajuste puede deshacerse.
        public static bool Has(string tweakId)
        {
            // True only when the tweak's stack has at least one level.
            lock (Gate)
            {
                Dictionary<string, object> raw = LoadRaw();
                Dictionary<string, object> items = ItemsMap(raw);
                if (!items.ContainsKey(tweakId)) return false;
                List<object> stack = AsList(items[tweakId]);
                return stack != null && stack.Count > 0;
            }
        }

        /// <summary>
        /// Builds one row per tweak from its newest level: id, note, time, that level's action
        /// count, and levels for the stack depth. Tweaks whose stack is empty or unreadable are
        /// left out.
        /// </summary>
        public static List<object> List()
        {
            List<object> outList = new List<object>();
            lock (Gate)
            {
                Dictionary<string, object> raw = LoadRaw();
                Dictionary<string, object> items = ItemsMap(raw);
                foreach (KeyValuePair<string, object> kv in items)
                {
                    List<object> stack = AsList(kv.Value);
                    if (stack == null || stack.Count == 0) continue;
                    Dictionary<string, object> last = stack[stack.Count - 1] as Dictionary<string, object>;
                    List<object> acts = (last != null && last.ContainsKey("actions")) ? AsList(last["actions"]) : null;
                    Dictionary<string, object> row = new Dictionary<string, object>();
                    row["id"] = kv.Key;
                    row["note"] = last != null ? Js.GetS(last, "note", kv.Key) : kv.Key;
                    row["at"] = last != null ? Js.GetS(last, "at", "") : "";
                    row["actions"] = acts == null ? 0 : acts.Count;
                    row["levels"] = stack.Count;
                    outList.Add(row);
                }
            }
            // Compares b against a, so rows sort newest first by their time string; rows with no
            // time sort last.
            outList.Sort(delegate(object a, object b)
            {
                Dictionary<string, object> da = a as Dictionary<string, object>;
                Dictionary<string, object> db = b as Dictionary<string, object>;
                return string.Compare(Convert.ToString(db["at"]), Convert.ToString(da["at"]), StringComparison.Ordinal);
            });
            return outList;
        }

        // Deshace la aplicacion MAS RECIENTE del ajuste. Devuelve false si no hay nada.
        public static bool Revert(string tweakId, out string error)
        {
            error = null;
            lock (Gate)
            {
                Dictionary<string, object> raw = LoadRaw();
                Dictionary<string, object> items = ItemsMap(raw);
                List<object> stack = items.ContainsKey(tweakId) ? AsList(items[tweakId]) : null;
                if (stack == null || stack.Count == 0)
                {
                    error = "No hay copia de seguridad para este ajuste.";
                    return false;
                }
                List<string> errors = new List<string>();
                int last = stack.Count - 1;
                Dictionary<string, object> entry = stack[last] as Dictionary<string, object>;
                List<object> acts = entry != null ? AsList(entry["actions"]) : null;
                if (acts != null)
                {
                    // Only the top level is undone, and its actions run from last to first. If one
                    // value was recorded twice, the earliest saved state is therefore written
                    // last.
                    for (int i = acts.Count - 1; i >= 0; i--)
                    {
                        Dictionary<string, object> ad = acts[i] as Dictionary<string, object>;
                        if (ad == null) continue;
                        RestoreAction(DeserializeAction(ad), errors);
                    }
                }
                // The level is popped and the file saved even when some actions failed. Those
                // failures come back joined by newlines, with a false result.
                stack.RemoveAt(last);
                if (stack.Count == 0) items.Remove(tweakId);
                else items[tweakId] = stack;
                SaveRaw(raw);
                if (errors.Count > 0)
                {
                    error = string.Join("\n", errors.ToArray());
                    return false;
                }
                Log.Write("Revertido: " + tweakId);
                return true;
            }
        }

        /// <summary>
        /// The ids are copied under the lock and the lock is then released, because Has and Revert
        /// each take Gate themselves. Each tweak is reverted level by level until its stack is
        /// empty or a level fails. A failure is recorded and the loop moves on to the next id.
        /// </summary>
        public static bool RevertAll(out string error)
        {
            error = null;
            List<string> ids = new List<string>();
            lock (Gate)
            {
                Dictionary<string, object> raw = LoadRaw();
                Dictionary<string, object> items = ItemsMap(raw);
                foreach (KeyValuePair<string, object> kv in items) ids.Add(kv.Key);
            }
            List<string> errors = new List<string>();
            foreach (string id in ids)
            {
                while (Has(id))
                {
                    string err;
                    if (!Revert(id, out err))
                    {
                        if (string.IsNullOrEmpty(err)) break; // pila vacia
                        errors.Add(id + ": " + err);
                        break;
                    }
                }
            }
            if (errors.Count > 0)
            {
                error = string.Join("\n", errors.ToArray());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Failures are added to errors rather than thrown, so one bad action does not stop the
        /// rest of the level. Kinds other than reg, svc and cmd do nothing, and so do cmd actions
        /// with no command.
        /// </summary>
        static void RestoreAction(ActionRecord a, List<string> errors)
        {
            try
            {
                if (a.Kind == "reg")
                {
                    bool ok;
                    if (a.Exists)
                        ok = Regx.Write(a.Hive, a.Path, a.Name, string.IsNullOrEmpty(a.RKind) ? "string" : a.RKind, a.Value);
                    else
                        ok = Regx.DeleteValue(a.Hive, a.Path, a.Name);
                    if (!ok) errors.Add("No se pudo restaurar " + a.Hive + "\\" + a.Path + "\\" + a.Name);
                }
                else if (a.Kind == "svc")
                {
                    if (a.Start >= 0)
                    {
                        // Start is restored as a DWORD under the service's key in HKLM.
                        if (!Regx.Write("HKLM", "SYSTEM\\CurrentControlSet\\Services\\" + a.Service, "Start", "dword", a.Start))
                            errors.Add("No se pudo restaurar el servicio " + a.Service);
                    }
                }
                else if (a.Kind == "cmd" && !string.IsNullOrEmpty(a.RevertCommand))
                {
                    // Runs with a 30-second limit. A timeout or a nonzero exit counts as a
                    // failure, and the result is logged either way.
                    CmdResult r = Cmd.Run("cmd.exe", "/c " + a.RevertCommand, 30000);
                    if (!r.Ok) errors.Add("No se pudo revertir: " + a.RevertCommand);
                    Log.Write("REVERT CMD " + a.RevertCommand + " -> " + r.Code + " " + r.Text.Trim());
                }
            }
            catch (Exception ex) { errors.Add(ex.Message); Log.Error("RestoreAction", ex); }
        }

        /// <summary>
        /// Deletes the ledger file, discarding every level of every tweak; a failed delete is only
        /// logged.
        /// </summary>
        public static void ClearAll()
        {
            lock (Gate)
            {
                try { if (File.Exists(Paths.LedgerFile)) File.Delete(Paths.LedgerFile); }
                catch (Exception ex) { Log.Error("Ledger.ClearAll", ex); }
            }
        }
    }
}
