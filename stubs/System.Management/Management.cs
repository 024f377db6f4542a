// Stand-in for WMI (System.Management): the objects live in the JSON repository wmi.json next to
// this assembly (copied from stubs/wmi/ by the build). Queries of the form
// SELECT ... FROM Class [WHERE Prop = value] return every property of the matching objects;
// SetDNSServerSearchOrder writes the servers back into the repository. Only the members that
// ZalteVia calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Props;
        internal ManagementBaseObject(Dictionary<string, object> props) { Props = props; }

        public object this[string name]
        {
            get { object v; return Props.TryGetValue(name, out v) ? v : null; }
            set { Props[name] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        readonly Dictionary<string, object> repository;
        internal ManagementObject(Dictionary<string, object> props, Dictionary<string, object> repo) : base(props) { repository = repo; }

        public ManagementBaseObject GetMethodParameters(string method)
        {
            return new ManagementBaseObject(new Dictionary<string, object>());
        }

        /// <summary>
        /// Any method other than SetDNSServerSearchOrder throws NotSupportedException here, and
        /// ReturnValue is always 0. Real WMI runs the named method and reports its actual status.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string method, ManagementBaseObject inParams, object options)
        {
            if (method != "SetDNSServerSearchOrder") throw new NotSupportedException(method);
            object servers = inParams["DNSServerSearchOrder"];
            Props["DNSServerSearchOrder"] = servers;
            Repository.Save(repository);
            Dictionary<string, object> result = new Dictionary<string, object>();
            result["ReturnValue"] = 0u;
            return new ManagementBaseObject(result);
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        static readonly Regex Query = new Regex(@"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'?([^']*?)'?)?\s*$", RegexOptions.IgnoreCase);
        readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }

        /// <summary>
        /// Returns a List where System.Management returns a ManagementObjectCollection. Only a
        /// single equality WHERE is understood, compared as text ignoring case.
        /// </summary>
        public List<ManagementObject> Get()
        {
            Match m = Query.Match(query);
            if (!m.Success) throw new ArgumentException("Consulta no válida: " + query);
            Dictionary<string, object> repo = Repository.Load();
            List<ManagementObject> found = new List<ManagementObject>();
            object cls;
            if (!repo.TryGetValue(m.Groups[1].Value, out cls) || !(cls is IEnumerable)) return found;
            foreach (object o in (IEnumerable)cls)
            {
                Dictionary<string, object> props = o as Dictionary<string, object>;
                if (props == null) continue;
                if (m.Groups[2].Success)
                {
                    object v;
                    props.TryGetValue(m.Groups[2].Value, out v);
                    if (!string.Equals(Convert.ToString(v), m.Groups[3].Value, StringComparison.OrdinalIgnoreCase)) continue;
                }
                found.Add(new ManagementObject(props, repo));
            }
            return found;
        }

        public void Dispose() { }
    }

    static class Repository
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static string File { get { return Path.Combine(Path.GetDirectoryName(typeof(Repository).Assembly.Location), "wmi.json"); } }

        public static Dictionary<string, object> Load()
        {
            lock (Json) return Json.DeserializeObject(System.IO.File.ReadAllText(File)) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        public static void Save(Dictionary<string, object> repo)
        {
            lock (Json) System.IO.File.WriteAllText(File, Json.Serialize(repo));
        }
    }
}
