// Stand-in, not part of the product: the in-memory model of the Hyper-V host(s) that the
// System.Management stand-in talks to. It is loaded from the host file(s) named by HYPVMNG_HOST,
// reads and writes instances as CIM-XML, builds and parses object paths and runs WQL queries.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management
{
    internal class CimProp
    {
        public string Name;
        public string Type;
        public bool IsArray;
        public bool Key;
        public object Value;

        public CimProp Clone()
        {
            return new CimProp { Name = Name, Type = Type, IsArray = IsArray, Key = Key, Value = CimValue.Copy(Value) };
        }
    }

    internal class CimInstance
    {
        public string ClassName;
        public List<CimProp> Props = new List<CimProp>();
        public CimNamespace Ns;
        /// <summary>Open instances take any property; method parameters take only those declared.</summary>
        public bool Open = true;

        public CimInstance(string className) { ClassName = className; }

        public CimProp Find(string name)
        {
            return Props.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public object this[string name]
        {
            get { CimProp p = Find(name); return p == null ? null : p.Value; }
            set
            {
                CimProp p = Find(name);
                if (p == null)
                {
                    if (!Open) throw new ManagementException("Not found");
                    p = new CimProp { Name = name, Type = CimValue.TypeOf(value), IsArray = value is Array };
                    Props.Add(p);
                }
                if (p.Type == null) { p.Type = CimValue.TypeOf(value); p.IsArray = value is Array; }
                p.Value = CimValue.ConvertTo(value, p.Type, p.IsArray);
            }
        }

        public bool Is(string className)
        {
            // Only the exact class name matches, with no inheritance. So a query, GetInstances or
            // GetRelated that names a base class finds no instances of its derived classes, unlike
            // WMI.
            return string.IsNullOrEmpty(className) || string.Equals(ClassName, className, StringComparison.OrdinalIgnoreCase);
        }

        public string RelPath
        {
            get
            {
                var keys = Props.Where(p => p.Key).OrderBy(p => p.Name, StringComparer.Ordinal).ToList();
                if (keys.Count == 0) return ClassName + "=@";
                return ClassName + "." + string.Join(",", keys.Select(k => k.Name + "=" + CimPath.KeyText(k.Value)));
            }
        }

        public string FullPath
        {
            get { return Ns == null ? "" : string.Format("\\\\{0}\\{1}:{2}", Ns.Machine.Name, Ns.Name, RelPath); }
        }

        public CimInstance Clone()
        {
            var c = new CimInstance(ClassName) { Ns = Ns, Open = Open };
            c.Props = Props.Select(p => p.Clone()).ToList();
            return c;
        }

        /// <summary>Takes the values of another instance, keeping its own types and keys.</summary>
        public void CopyFrom(CimInstance other, params string[] skip)
        {
            foreach (var p in other.Props)
            {
                if (skip.Any(s => string.Equals(s, p.Name, StringComparison.OrdinalIgnoreCase))) continue;
                var mine = Find(p.Name);
                if (mine != null && mine.Key) continue;
                bool wasOpen = Open; Open = true;
                this[p.Name] = CimValue.Copy(p.Value);
                Open = wasOpen;
            }
        }
    }

    internal class CimNamespace
    {
        public string Name;
        public Machine Machine;
        public List<CimInstance> Instances = new List<CimInstance>();

        public IEnumerable<CimInstance> OfClass(string className)
        {
            return Instances.Where(i => i.Is(className)).ToList();
        }

        public CimInstance Add(CimInstance inst)
        {
            inst.Ns = this;
            foreach (var p in inst.Props.Where(p => p.Type == "reference"))
                p.Value = p.IsArray ? (object)((string[])p.Value)?.Select(Expand).ToArray() : Expand((string)p.Value);
            Instances.Add(inst);
            return inst;
        }

        /// <summary>A relative reference in the host file names an instance of this namespace.</summary>
        public string Expand(string path)
        {
            if (string.IsNullOrEmpty(path) || new CimPath(path).Namespace.Length > 0) return path;
            return string.Format("\\\\{0}\\{1}:{2}", Machine.Name, Name, path);
        }

        public CimInstance Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string key = CimPath.Canonical(path);
            return Instances.FirstOrDefault(i => CimPath.Canonical(i.RelPath) == key);
        }

        /// <summary>
        /// The associations of this namespace that name target in a reference (in the role
        /// thisRole when given).
        /// </summary>
        public IEnumerable<(CimInstance assoc, CimProp end)> AssociationsOf(CimInstance target, string assocClass, string thisRole)
        {
            string key = CimPath.Canonical(target.RelPath);
            foreach (var a in Instances.ToList())
            {
                if (!a.Is(assocClass)) continue;
                foreach (var p in a.Props)
                {
                    if (p.Type != "reference" || p.IsArray || p.Value == null) continue;
                    if (!string.IsNullOrEmpty(thisRole) && !string.Equals(p.Name, thisRole, StringComparison.OrdinalIgnoreCase)) continue;
                    if (CimPath.Canonical((string)p.Value) == key) { yield return (a, p); break; }
                }
            }
        }

        public IEnumerable<CimInstance> Related(CimInstance target, string resultClass, string assocClass, string resultRole, string thisRole)
        {
            var seen = new HashSet<CimInstance>();
            foreach (var (assoc, end) in AssociationsOf(target, assocClass, thisRole))
            {
                foreach (var p in assoc.Props)
                {
                    if (p == end || p.Type != "reference" || p.IsArray || p.Value == null) continue;
                    if (!string.IsNullOrEmpty(resultRole) && !string.Equals(p.Name, resultRole, StringComparison.OrdinalIgnoreCase)) continue;
                    var other = Machine.ResolveAnywhere((string)p.Value, this);
                    if (other != null && other != target && other.Is(resultClass) && seen.Add(other)) yield return other;
                }
            }
        }

        /// <summary>Adds an association between two instances, each end named by its role.</summary>
        public CimInstance Associate(string assocClass, string role1, CimInstance end1, string role2, CimInstance end2)
        {
            var a = new CimInstance(assocClass);
            a.Props.Add(new CimProp { Name = role1, Type = "reference", Key = true, Value = end1.FullPath });
            a.Props.Add(new CimProp { Name = role2, Type = "reference", Key = true, Value = end2.FullPath });
            return Add(a);
        }

        /// <summary>Removes an instance and every association that names it.</summary>
        public void Remove(CimInstance inst)
        {
            foreach (var (assoc, _) in AssociationsOf(inst, null, null).ToList()) Instances.Remove(assoc);
            Instances.Remove(inst);
        }
    }

    internal class Machine
    {
        public string Name, Domain, User, Password;
        public Dictionary<string, CimNamespace> Namespaces = new Dictionary<string, CimNamespace>(StringComparer.OrdinalIgnoreCase);

        public CimNamespace Ns(string name)
        {
            CimNamespace ns;
            return Namespaces.TryGetValue(name ?? "", out ns) ? ns : null;
        }

        public CimInstance ResolveAnywhere(string path, CimNamespace fallback)
        {
            var p = new CimPath(path);
            var ns = string.IsNullOrEmpty(p.Namespace) ? fallback : (Ns(p.Namespace) ?? fallback);
            return ns.Resolve(p.RelativePath);
        }
    }

    /// <summary>The hosts of this process, loaded once from the files HYPVMNG_HOST names.</summary>
    internal static class HostModel
    {
        static List<Machine> machines;
        static readonly object sync = new object();

        public static List<Machine> Machines
        {
            get
            {
                lock (sync)
                {
                    if (machines == null)
                    {
                        string setting = Environment.GetEnvironmentVariable("HYPVMNG_HOST");
                        if (string.IsNullOrEmpty(setting))
                            throw new ManagementException("HYPVMNG_HOST names no host file");
                        // The host files are read once per process and never written back, so
                        // every change made through this stub lasts only until the process ends.
                        machines = setting.Split(':').Where(f => f.Length > 0).Select(Load).ToList();
                    }
                    return machines;
                }
            }
        }

        /// <summary>An empty server or "." is the local (first) host; any other name must be a host's own name.</summary>
        public static Machine Find(string server)
        {
            if (string.IsNullOrEmpty(server) || server == ".")
                return Machines[0];
            // Only a host's own name matches, ignoring case. Any other form, such as an IP
            // address, finds no host, and Connect then reports the RPC server as unavailable.
            return Machines.FirstOrDefault(m => string.Equals(m.Name, server, StringComparison.OrdinalIgnoreCase));
        }

        static Machine Load(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            var root = doc.DocumentElement;
            var m = new Machine
            {
                Name = root.GetAttribute("NAME"),
                Domain = root.GetAttribute("DOMAIN"),
                User = root.GetAttribute("USER"),
                Password = root.GetAttribute("PASSWORD")
            };
            foreach (XmlElement nsEl in root.SelectNodes("NAMESPACE"))
            {
                var ns = new CimNamespace { Name = nsEl.GetAttribute("NAME"), Machine = m };
                m.Namespaces[ns.Name] = ns;
                foreach (XmlElement inst in nsEl.SelectNodes("INSTANCE"))
                    ns.Add(CimXml.Read(inst));
            }
            return m;
        }
    }

    internal static class CimValue
    {
        public static string TypeOf(object v)
        {
            if (v is Array a && !(v is byte[]))
            {
                Type et = a.GetType().GetElementType();
                v = a.Length > 0 ? a.GetValue(0) : et == typeof(string) ? "" : et.IsValueType ? Activator.CreateInstance(et) : null;
            }
            if (v is byte[]) return "uint8";
            switch (v)
            {
                case bool _: return "boolean";
                case byte _: return "uint8";
                case ushort _: return "uint16";
                case uint _: return "uint32";
                case ulong _: return "uint64";
                case short _: return "sint16";
                case int _: return "sint32";
                case long _: return "sint64";
                case float _: return "real32";
                case double _: return "real64";
                case DateTime _: return "datetime";
                case ManagementBaseObject _: return "object";
                case CimInstance _: return "object";
                default: return v == null ? null : "string";
            }
        }

        static Type ClrType(string cimType)
        {
            switch (cimType)
            {
                case "boolean": return typeof(bool);
                case "uint8": return typeof(byte);
                case "sint8": return typeof(sbyte);
                case "uint16": return typeof(ushort);
                case "char16": return typeof(ushort);
                case "uint32": return typeof(uint);
                case "uint64": return typeof(ulong);
                case "sint16": return typeof(short);
                case "sint32": return typeof(int);
                case "sint64": return typeof(long);
                case "real32": return typeof(float);
                case "real64": return typeof(double);
                case "object": return typeof(CimInstance);
                default: return typeof(string);
            }
        }

        public static object ConvertTo(object v, string cimType, bool isArray)
        {
            if (v == null || cimType == null) return v;
            if (isArray)
            {
                var src = v as Array ?? new object[] { v };
                var t = ClrType(cimType);
                var dst = Array.CreateInstance(t, src.Length);
                for (int i = 0; i < src.Length; i++) dst.SetValue(ConvertOne(src.GetValue(i), cimType), i);
                return dst;
            }
            return ConvertOne(v, cimType);
        }

        static object ConvertOne(object v, string cimType)
        {
            if (v == null) return null;
            if (cimType == "object")
            {
                if (v is ManagementBaseObject mbo) return mbo.Data.Clone();
                if (v is string s) return CimXml.Parse(s);
                return v;
            }
            var t = ClrType(cimType);
            if (t == typeof(string))
            {
                // A DateTime becomes DMTF text with a fixed +000 offset whatever its Kind, whereas
                // ManagementDateTimeConverter writes the local UTC offset.
                if (v is DateTime d) return d.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000";
                if (v is bool b) return b ? "TRUE" : "FALSE";
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
            if (t == typeof(bool) && v is string bs) return string.Equals(bs.Trim(), "true", StringComparison.OrdinalIgnoreCase);
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        public static object FromText(string text, string cimType)
        {
            if (text == null) return null;
            if (cimType == "object") return CimXml.Parse(text);
            return ConvertOne(text, cimType);
        }

        public static string ToText(object v)
        {
            switch (v)
            {
                case null: return null;
                case bool b: return b ? "TRUE" : "FALSE";
                case CimInstance ci: return CimXml.Write(ci);
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        public static object Copy(object v)
        {
            if (v is Array a) return a.Clone();
            if (v is CimInstance c) return c.Clone();
            return v;
        }

        /// <summary>Compares a stored value with a WQL literal: strings ignoring case, numbers and booleans by value.</summary>
        public static bool Matches(object stored, object literal)
        {
            if (stored == null || literal == null) return stored == null && literal == null;
            if (literal is bool lb) return stored is bool sb ? sb == lb : string.Equals(Convert.ToString(stored), lb.ToString(), StringComparison.OrdinalIgnoreCase);
            if (literal is decimal ld)
            {
                try { return Convert.ToDecimal(stored, CultureInfo.InvariantCulture) == ld; } catch { return false; }
            }
            return string.Equals(Convert.ToString(stored, CultureInfo.InvariantCulture), (string)literal, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Reads and writes instances in the CIM-XML (DTD 2.0) form.</summary>
    internal static class CimXml
    {
        public static CimInstance Parse(string text)
        {
            var doc = new XmlDocument();
            doc.LoadXml(text);
            return Read(doc.DocumentElement);
        }

        public static CimInstance Read(XmlElement el)
        {
            var inst = new CimInstance(el.GetAttribute("CLASSNAME"));
            foreach (XmlElement p in el.ChildNodes.OfType<XmlElement>())
            {
                bool isArray = p.Name == "PROPERTY.ARRAY";
                bool isRef = p.Name == "PROPERTY.REFERENCE";
                if (p.Name != "PROPERTY" && !isArray && !isRef) continue;
                string type = isRef ? "reference" : p.GetAttribute("TYPE");
                if (p.GetAttribute("EmbeddedObject") == "object") type = "object";
                var prop = new CimProp { Name = p.GetAttribute("NAME"), Type = type, IsArray = isArray };
                prop.Key = p.SelectSingleNode("QUALIFIER[translate(@NAME,'KEY','key')='key']") != null;
                if (isArray)
                {
                    var arr = p.SelectSingleNode("VALUE.ARRAY");
                    if (arr != null)
                    {
                        var vals = arr.SelectNodes("VALUE").Cast<XmlNode>().Select(v => v.InnerText).ToArray();
                        prop.Value = CimValue.ConvertTo(vals, type, true);
                        if (type == "object")
                            prop.Value = vals.Select(v => CimXml.Parse(v)).ToArray();
                    }
                }
                else
                {
                    var v = p.SelectSingleNode("VALUE") ?? p.SelectSingleNode("VALUE.REFERENCE");
                    if (v != null) prop.Value = CimValue.FromText(v.InnerText, type);
                }
                inst.Props.Add(prop);
            }
            return inst;
        }

        public static string Write(CimInstance inst)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("<INSTANCE CLASSNAME=\"{0}\">", SecurityElement.Escape(inst.ClassName));
            foreach (var p in inst.Props)
            {
                string type = p.Type ?? "string";
                string tag = p.IsArray ? "PROPERTY.ARRAY" : "PROPERTY";
                sb.AppendFormat("<{0} NAME=\"{1}\" TYPE=\"{2}\">", tag, SecurityElement.Escape(p.Name), type);
                if (p.Key) sb.Append("<QUALIFIER NAME=\"key\" TYPE=\"boolean\"><VALUE>TRUE</VALUE></QUALIFIER>");
                if (p.Value != null)
                {
                    if (p.IsArray)
                    {
                        sb.Append("<VALUE.ARRAY>");
                        foreach (var v in (Array)p.Value) sb.AppendFormat("<VALUE>{0}</VALUE>", SecurityElement.Escape(CimValue.ToText(v)));
                        sb.Append("</VALUE.ARRAY>");
                    }
                    else sb.AppendFormat("<VALUE>{0}</VALUE>", SecurityElement.Escape(CimValue.ToText(p.Value)));
                }
                sb.AppendFormat("</{0}>", tag);
            }
            sb.Append("</INSTANCE>");
            return sb.ToString();
        }
    }

    /// <summary>An object path: \\SERVER\namespace:Class.Key="value",Key2=2 or Class=@.</summary>
    internal class CimPath
    {
        public string Server = "", Namespace = "", ClassName = "", RelativePath = "";

        public CimPath(string path)
        {
            path = path ?? "";
            string rest = path;
            if (rest.StartsWith("\\\\") || rest.StartsWith("//"))
            {
                int slash = rest.IndexOfAny(new[] { '\\', '/' }, 2);
                if (slash < 0) { Server = rest.Substring(2); rest = ""; }
                else { Server = rest.Substring(2, slash - 2); rest = rest.Substring(slash + 1); }
            }
            int colon = IndexOutsideQuotes(rest, ':');
            if (colon >= 0) { Namespace = rest.Substring(0, colon); RelativePath = rest.Substring(colon + 1); }
            else if (path.StartsWith("\\\\") || path.StartsWith("//")) Namespace = rest;
            else RelativePath = rest;
            int dot = IndexOutsideQuotes(RelativePath, '.');
            int eq = RelativePath.IndexOf('=');
            int end = dot >= 0 ? dot : eq >= 0 ? eq : RelativePath.Length;
            ClassName = RelativePath.Substring(0, end);
        }

        static int IndexOutsideQuotes(string s, char c)
        {
            bool q = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && q) { i++; continue; }
                if (s[i] == '"') q = !q;
                else if (s[i] == c && !q) return i;
            }
            return -1;
        }

        public static string KeyText(object v)
        {
            if (v is string s) return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            if (v is bool b) return b ? "TRUE" : "FALSE";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Class and keys of a path, in one form that compares equal ignoring case, server and namespace.</summary>
        public static string Canonical(string path)
        {
            string rel = new CimPath(path).RelativePath;
            int dot = IndexOutsideQuotes(rel, '.');
            if (dot < 0) return rel.ToLowerInvariant();
            var keys = new List<string>();
            string body = rel.Substring(dot + 1);
            int i = 0;
            while (i < body.Length)
            {
                int eq = body.IndexOf('=', i);
                string name = body.Substring(i, eq - i).Trim();
                i = eq + 1;
                var val = new StringBuilder();
                if (i < body.Length && body[i] == '"')
                {
                    i++;
                    while (i < body.Length && body[i] != '"')
                    {
                        if (body[i] == '\\' && i + 1 < body.Length) i++;
                        val.Append(body[i++]);
                    }
                    i++;
                }
                else while (i < body.Length && body[i] != ',') val.Append(body[i++]);
                if (i < body.Length && body[i] == ',') i++;
                keys.Add(name + "=" + val);
            }
            keys.Sort(StringComparer.OrdinalIgnoreCase);
            return (rel.Substring(0, dot) + "." + string.Join(",", keys)).ToLowerInvariant();
        }
    }

    /// <summary>The WQL the library sends: SELECT * FROM Class [WHERE a = 'x' AND b = 1 ...].</summary>
    internal class Wql
    {
        public string ClassName;
        readonly List<(string name, string op, object value)> conditions = new List<(string, string, object)>();

        public Wql(string query)
        {
            var m = Regex.Match(query.Replace('\t', ' '), @"^\s*select\s+\*\s+from\s+(\w+)\s*(?:where\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) throw new ManagementException("Invalid query");
            ClassName = m.Groups[1].Value;
            string where = m.Groups[2].Value;
            var tok = new Regex(@"\s*(\w+)\s*(=|<>|!=)\s*('(?:\\.|[^'\\])*'|""(?:\\.|[^""\\])*""|[^\s]+)\s*(?:and\b|$)", RegexOptions.IgnoreCase);
            int pos = 0;
            while (pos < where.Length && where.Substring(pos).Trim().Length > 0)
            {
                var c = tok.Match(where, pos);
                if (!c.Success || c.Index != pos) throw new ManagementException("Invalid query");
                conditions.Add((c.Groups[1].Value, c.Groups[2].Value, Literal(c.Groups[3].Value)));
                pos = c.Index + c.Length;
            }
        }

        static object Literal(string s)
        {
            if (s.StartsWith("'") || s.StartsWith("\""))
                return Regex.Replace(s.Substring(1, s.Length - 2), @"\\(.)", "$1");
            if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) return false;
            // An unquoted literal other than true or false goes to decimal.Parse. An unquoted word
            // therefore throws a FormatException here rather than the ManagementException that WMI
            // gives for an invalid query.
            return decimal.Parse(s, CultureInfo.InvariantCulture);
        }

        public bool Matches(CimInstance inst)
        {
            if (!inst.Is(ClassName)) return false;
            foreach (var (name, op, value) in conditions)
            {
                bool eq = CimValue.Matches(inst[name], value);
                if (op == "=" ? !eq : eq) return false;
            }
            return true;
        }
    }
}
