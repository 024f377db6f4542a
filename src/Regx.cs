/*
 * Reads, writes and deletes Windows registry values and keys, addressed by a hive abbreviation, a
 * key path and a value name. Read turns each value into a RegVal whose Kind is a short type name
 * and whose Value is base64 text, a string array, a long or a string. Write accepts those same
 * forms back, so a value that is read and later written is restored with its type. Errors are
 * logged and reported as false, an empty result or a RegVal with Exists false, never thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Garrinia
{
    /// <summary>
    /// Snapshot of one value; when the key or the value is missing, Exists stays false and Kind and
    /// Value stay null.
    /// </summary>
    class RegVal
    {
        public string Hive;
        public string Path;
        public string Name;
        public bool Exists;
        public string Kind; // dword | qword | string | expand | binary | multistring
        public object Value;
        /// <summary>
        /// For hive HKCU, path Software\Demo and name Mode, this gives HKCU\Software\Demo|Mode.
        /// </summary>
        public string Key { get { return Hive + "\\" + Path + "|" + Name; } }
    }

    // Acceso al registro.
    static class Regx
    {
        /// <summary>
        /// Matching ignores case. Any other hive, including null, throws ArgumentException, which
        /// each caller's catch turns into a logged failure.
        /// </summary>
        public static RegistryKey HiveRoot(string hive)
        {
            switch ((hive ?? "").ToUpperInvariant())
            {
                case "HKLM": return Registry.LocalMachine;
                case "HKCU": return Registry.CurrentUser;
                case "HKCR": return Registry.ClassesRoot;
                case "HKU": return Registry.Users;
                default: throw new ArgumentException("Hive no soportado: " + hive);
            }
        }

        /// <summary>
        /// Kinds without a short name, such as None or Unknown, map to none, which KindFromName
        /// reads back as string.
        /// </summary>
        public static string KindName(RegistryValueKind kind)
        {
            switch (kind)
            {
                case RegistryValueKind.DWord: return "dword";
                case RegistryValueKind.QWord: return "qword";
                case RegistryValueKind.String: return "string";
                case RegistryValueKind.ExpandString: return "expand";
                case RegistryValueKind.Binary: return "binary";
                case RegistryValueKind.MultiString: return "multistring";
                default: return "none";
            }
        }

        /// <summary>
        /// Null, none and any unrecognized name fall through to REG_SZ.
        /// </summary>
        public static RegistryValueKind KindFromName(string name)
        {
            switch ((name ?? "").ToLowerInvariant())
            {
                case "dword": return RegistryValueKind.DWord;
                case "qword": return RegistryValueKind.QWord;
                case "expand": return RegistryValueKind.ExpandString;
                case "binary": return RegistryValueKind.Binary;
                case "multistring": return RegistryValueKind.MultiString;
                default: return RegistryValueKind.String;
            }
        }

        public static RegVal Read(string hive, string path, string name)
        {
            RegVal r = new RegVal();
            // A null name reads the key's default value, whose name is empty.
            r.Hive = hive; r.Path = path; r.Name = name ?? "";
            try
            {
                using (RegistryKey root = HiveRoot(hive))
                using (RegistryKey key = root.OpenSubKey(path, false))
                {
                    if (key == null) return r;
                    RegistryValueKind kind = key.GetValueKind(r.Name);
                    // Environment references such as %SystemRoot% are kept unexpanded, so an
                    // expand string round-trips as written.
                    object value = key.GetValue(r.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (value == null) return r;
                    r.Exists = true;
                    r.Kind = KindName(kind);
                    // DWORD and QWORD both become long, so a DWORD stored as 0xFFFFFFFF reads as
                    // -1 and is written back as -1.
                    if (value is byte[]) r.Value = Convert.ToBase64String((byte[])value);
                    else if (value is string[]) r.Value = value;
                    else if (kind == RegistryValueKind.DWord || kind == RegistryValueKind.QWord) r.Value = Convert.ToInt64(value);
                    else r.Value = Convert.ToString(value);
                }
            }
            catch (Exception ex) { Log.Error("Regx.Read " + hive + "\\" + path + "|" + name, ex); }
            return r;
        }

        /// <summary>
        /// CreateSubKey creates any missing keys along the path. True is returned only after
        /// SetValue succeeds; any exception, such as bad base64, an overflowing number or denied
        /// access, gives false.
        /// </summary>
        public static bool Write(string hive, string path, string name, string kind, object value)
        {
            try
            {
                using (RegistryKey root = HiveRoot(hive))
                using (RegistryKey key = root.CreateSubKey(path))
                {
                    if (key == null) return false;
                    RegistryValueKind rk = KindFromName(kind);
                    if (rk == RegistryValueKind.Binary)
                    {
                        // A byte array is used as is; anything else must be base64 text.
                        byte[] bytes = value is byte[] ? (byte[])value : Convert.FromBase64String(Convert.ToString(value));
                        key.SetValue(name ?? "", bytes, RegistryValueKind.Binary);
                    }
                    else if (rk == RegistryValueKind.MultiString)
                    {
                        // Accepts a string array or any other enumerable, such as the object
                        // arrays parsed from JSON; a value that is not enumerable writes an empty
                        // list.
                        string[] arr = value as string[];
                        if (arr == null)
                        {
                            IEnumerable en = value as IEnumerable;
                            List<string> tmp = new List<string>();
                            if (en != null) foreach (object o in en) tmp.Add(Convert.ToString(o));
                            arr = tmp.ToArray();
                        }
                        key.SetValue(name ?? "", arr, RegistryValueKind.MultiString);
                    }
                    else if (rk == RegistryValueKind.DWord)
                    {
                        // The text form is parsed first, so long 1 and the string 1 both give 1.
                        // If parsing fails, Convert.ToInt32 is tried: true gives 1, while the
                        // string 4294967295 overflows and the method returns false.
                        int iv; if (!int.TryParse(Convert.ToString(value), out iv)) iv = Convert.ToInt32(value);
                        key.SetValue(name ?? "", iv, RegistryValueKind.DWord);
                    }
                    else if (rk == RegistryValueKind.QWord)
                    {
                        long lv = Convert.ToInt64(value);
                        key.SetValue(name ?? "", lv, RegistryValueKind.QWord);
                    }
                    else if (rk == RegistryValueKind.ExpandString)
                    {
                        key.SetValue(name ?? "", Convert.ToString(value), RegistryValueKind.ExpandString);
                    }
                    else
                    {
                        key.SetValue(name ?? "", Convert.ToString(value), RegistryValueKind.String);
                    }
                    return true;
                }
            }
            catch (Exception ex) { Log.Error("Regx.Write " + hive + "\\" + path + "|" + name, ex); return false; }
        }

        public static bool DeleteValue(string hive, string path, string name)
        {
            try
            {
                using (RegistryKey root = HiveRoot(hive))
                using (RegistryKey key = root.OpenSubKey(path, true))
                {
                    // A missing key counts as success, like a missing value, so deleting the same
                    // value twice returns true both times.
                    if (key == null) return true; // ya no existe
                    key.DeleteValue(name ?? "", false);
                    return true;
                }
            }
            catch (Exception ex) { Log.Error("Regx.Delete " + hive + "\\" + path + "|" + name, ex); return false; }
        }

        public static bool DeleteKey(string hive, string path)
        {
            try
            {
                using (RegistryKey root = HiveRoot(hive))
                {
                    // Removes the key with all its subkeys; a missing key is not an error.
                    root.DeleteSubKeyTree(path, false);
                    return true;
                }
            }
            catch (Exception ex) { Log.Error("Regx.DeleteKey " + hive + "\\" + path, ex); return false; }
        }

        /// <summary>
        /// Returns only the direct child key names; a missing key or a failure gives an empty list.
        /// </summary>
        public static List<string> SubKeys(string hive, string path)
        {
            List<string> outList = new List<string>();
            try
            {
                using (RegistryKey root = HiveRoot(hive))
                using (RegistryKey key = root.OpenSubKey(path, false))
                {
                    if (key != null) outList.AddRange(key.GetSubKeyNames());
                }
            }
            catch (Exception ex) { Log.Error("Regx.SubKeys " + path, ex); }
            return outList;
        }

        /// <summary>
        /// Tells whether current already holds the given kind and value. The kind check ignores
        /// case, but the branches below match lowercase names only.
        /// </summary>
        public static bool ValuesEqual(RegVal current, string kind, object value)
        {
            if (current == null || !current.Exists) return false;
            if (!string.Equals(current.Kind, kind, StringComparison.OrdinalIgnoreCase)) return false;
            if (kind == "binary") return Convert.ToString(current.Value) == Convert.ToString(value);
            if (kind == "dword" || kind == "qword")
            {
                // Both sides are compared as long, so long 1 from Read equals the string 1.
                long a; long.TryParse(Convert.ToString(current.Value), out a);
                long b; long.TryParse(Convert.ToString(value), out b);
                return a == b;
            }
            if (kind == "multistring")
            {
                // The arrays must match in length and in order, element by element, with ordinal
                // comparison.
                string[] cur = current.Value as string[];
                if (cur == null) return false;
                List<string> target = new List<string>();
                IEnumerable en = value as IEnumerable;
                if (en != null) foreach (object o in en) target.Add(Convert.ToString(o));
                if (cur.Length != target.Count) return false;
                for (int i = 0; i < cur.Length; i++) if (cur[i] != target[i]) return false;
                return true;
            }
            // Strings, expand strings and any other kinds compare while ignoring case, so C:\Temp
            // equals c:\temp.
            return string.Equals(Convert.ToString(current.Value), Convert.ToString(value), StringComparison.OrdinalIgnoreCase);
        }

        // Normaliza un HWID: mayusculas y solo letras y digitos.
        public static string NormalizeHwid(string hwid)
        {
            if (hwid == null) return "";
            // For example ab-12 cd becomes AB12CD; letters outside A to Z, such as accented ones,
            // are dropped.
            return Regex.Replace(hwid.ToUpperInvariant(), "[^A-Z0-9]", "");
        }
    }
}
