// Stand-in, not part of the product: the System.Management types and members the library calls,
// answered by the in-memory host model (Model.cs) and the method handlers (Methods.cs) instead
// of WMI, which these machines do not have.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.Management
{
    public enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }
    public enum AuthenticationLevel { Default, None, Connect, Call, Packet, PacketIntegrity, PacketPrivacy, Unchanged }
    public enum TextFormat { Mof, CimDtd20, WmiDtd20 }

    public class ObjectGetOptions { }
    public class EnumerationOptions { }
    public class InvokeMethodOptions { }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Authority { get; set; }
        /// <summary>
        /// This stub stores Impersonation, Authentication and EnablePrivileges but never reads
        /// them, while WMI applies them to the connection.
        /// </summary>
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path) { Path = path ?? ""; }
        public string Path { get; set; }
        public string ClassName { get { return new CimPath(Path).ClassName; } }
        public override string ToString() { return Path; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = new ManagementPath(path);
            Options = options;
        }

        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }
        public bool IsConnected { get; private set; }

        internal CimNamespace Namespace;

        /// <summary>
        /// Reaches the host named by the path (empty, "." or its own name) and checks the
        /// credentials and the namespace, as WMI does.
        /// </summary>
        public void Connect()
        {
            var p = new CimPath(Path.Path.Contains(":") || Path.Path.StartsWith("\\\\") ? Path.Path : "\\\\.\\" + Path.Path);
            string server = p.Server;
            Machine m = HostModel.Find(server);
            if (m == null)
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)");
            // Credentials are checked even when the path names the local host, whereas WMI refuses
            // user credentials on a local connection with a ManagementException.
            if (Options != null && !string.IsNullOrEmpty(Options.Username))
            {
                string user = Options.Username, domain = null;
                if (user.Contains("\\")) { domain = user.Split('\\')[0]; user = user.Split('\\')[1]; }
                string authority = Options.Authority ?? "";
                // Any Authority other than an NTLMDOMAIN: one, such as one starting with
                // kerberos:, is refused here with access denied, while WMI accepts Kerberos
                // authorities.
                if (authority.StartsWith("NTLMDOMAIN:", StringComparison.OrdinalIgnoreCase)) domain = domain ?? authority.Substring(11);
                else if (authority.Length > 0) throw new UnauthorizedAccessException("Access is denied.");
                bool ok = string.Equals(user, m.User, StringComparison.OrdinalIgnoreCase) && Options.Password == m.Password &&
                          (string.IsNullOrEmpty(domain) || string.Equals(domain, m.Domain, StringComparison.OrdinalIgnoreCase));
                if (!ok) throw new UnauthorizedAccessException("Access is denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
            }
            CimNamespace ns = m.Ns(p.Namespace);
            if (ns == null) throw new ManagementException("Invalid namespace ");
            Namespace = ns;
            IsConnected = true;
        }

        internal CimNamespace Ns
        {
            get { if (!IsConnected) Connect(); return Namespace; }
        }

        public override string ToString() { return Path.Path; }

        /// <summary>A null scope is the local host's root\cimv2.</summary>
        internal static ManagementScope OrLocal(ManagementScope scope)
        {
            return scope ?? new ManagementScope("\\\\.\\root\\cimv2", null);
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }
        public string QueryString { get; set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { Scope = ManagementScope.OrLocal(scope); Query = query; }
        public ManagementScope Scope { get; set; }
        public ObjectQuery Query { get; set; }

        public ManagementObjectCollection Get()
        {
            // Only SELECT * FROM a class, with =, <> or != conditions joined by AND, is parsed
            // here. Other WQL that WMI accepts, such as a property list, OR, LIKE or ASSOCIATORS
            // OF, throws Invalid query in this stub.
            var q = new Wql(Query.QueryString);
            var ns = Scope.Ns;
            return new ManagementObjectCollection(ns.Instances.Where(q.Matches).ToList().Select(i => ManagementObject.Of(i, Scope)));
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(IEnumerable<ManagementObject> items) { this.items = items.ToList(); }
        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class PropertyData
    {
        readonly CimInstance owner;
        readonly CimProp prop;
        internal PropertyData(CimInstance owner, CimProp prop) { this.owner = owner; this.prop = prop; }
        public string Name { get { return prop.Name; } }
        public object Value
        {
            get { return ManagementBaseObject.Outward(prop.Value); }
            set { owner[prop.Name] = value; }
        }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        readonly CimInstance owner;
        internal PropertyDataCollection(CimInstance owner) { this.owner = owner; }
        public int Count { get { return owner.Props.Count; } }
        public PropertyData this[string name]
        {
            get
            {
                var p = owner.Find(name);
                if (p == null) throw new ManagementException("Not found");
                return new PropertyData(owner, p);
            }
        }
        public IEnumerator<PropertyData> GetEnumerator() { return owner.Props.ToList().Select(p => new PropertyData(owner, p)).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ManagementBaseObject : IDisposable
    {
        CimInstance data;
        internal ManagementBaseObject(CimInstance data) { this.data = data; }

        /// <summary>The instance's values: a copy of the stored instance, bound when first read.</summary>
        internal virtual CimInstance Data
        {
            get { return data; }
            set { data = value; }
        }

        internal static object Outward(object v)
        {
            if (v is CimInstance ci) return new ManagementBaseObject(ci);
            if (v is CimInstance[] arr) return arr.Select(a => new ManagementBaseObject(a)).ToArray();
            return CimValue.Copy(v);
        }

        public object this[string propertyName]
        {
            // A property the instance lacks reads as null here, where WMI throws a
            // ManagementException. On a searched or fetched instance, setting an unknown name adds
            // that property instead of failing.
            get { return Outward(Data[propertyName]); }
            set { Data[propertyName] = value; }
        }

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(Data); } }

        /// <summary>
        /// The format argument is ignored and the text is always CIM-XML, so Mof does not give MOF
        /// text as it does in WMI.
        /// </summary>
        public string GetText(TextFormat format) { return CimXml.Write(Data); }

        public virtual void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        ManagementScope scope;
        ManagementPath path;
        bool bound;

        public ManagementObject(string path) : this(null, new ManagementPath(path), null) { }
        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(null)
        {
            this.scope = scope;
            this.path = path ?? new ManagementPath("");
        }

        internal static ManagementObject Of(CimInstance stored, ManagementScope scope)
        {
            var o = new ManagementObject(scope, new ManagementPath(stored.FullPath), null);
            o.Data = stored.Clone();
            o.bound = true;
            return o;
        }

        internal ManagementObject(CimInstance created, ManagementScope scope) : base(created)
        {
            this.scope = scope;
            path = new ManagementPath("");
            bound = true;
        }

        public ManagementScope Scope
        {
            get { return scope; }
            set { scope = value; }
        }

        public ManagementPath Path
        {
            get { return path; }
            set { path = value; bound = false; }
        }

        internal override CimInstance Data
        {
            get { if (!bound) Get(); return base.Data; }
            set { base.Data = value; }
        }

        /// <summary>The namespace this object lives in: its path's own, else its scope's.</summary>
        internal CimNamespace Ns
        {
            get
            {
                var p = new CimPath(path.Path);
                var sc = ManagementScope.OrLocal(scope);
                var ns = sc.Ns;
                if (!string.IsNullOrEmpty(p.Namespace))
                {
                    Machine m = string.IsNullOrEmpty(p.Server) ? ns.Machine : HostModel.Find(p.Server);
                    if (m == null) throw new COMException("The RPC server is unavailable.");
                    ns = m.Ns(p.Namespace) ?? throw new ManagementException("Invalid namespace ");
                }
                return ns;
            }
        }

        /// <summary>The stored instance behind this object, or null when it no longer exists.</summary>
        internal CimInstance Stored
        {
            get { return Ns.Resolve(new CimPath(path.Path).RelativePath); }
        }

        public void Get()
        {
            CimInstance stored = Stored ?? throw new ManagementException("Not found ");
            Data = stored.Clone();
            path = new ManagementPath(stored.FullPath);
            bound = true;
        }

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return GetRelated(relatedClass, null, null, null, null, null, false, null);
        }

        public ManagementObjectCollection GetRelated(string relatedClass, string relationshipClass, string relationshipQualifier, string relatedQualifier,
            string relatedRole, string thisRole, bool classDefinitionsOnly, EnumerationOptions options)
        {
            CimInstance me = Stored ?? throw new ManagementException("Not found ");
            // This stub ignores relationshipQualifier, relatedQualifier, classDefinitionsOnly and
            // options.
            return new ManagementObjectCollection(me.Ns.Related(me, relatedClass, relationshipClass, relatedRole, thisRole)
                .Select(i => Of(i, scope)));
        }

        public ManagementObjectCollection GetRelationships(string relationshipClass)
        {
            CimInstance me = Stored ?? throw new ManagementException("Not found ");
            return new ManagementObjectCollection(me.Ns.AssociationsOf(me, relationshipClass, null).Select(a => Of(a.assoc, scope)));
        }

        public virtual ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject(HostMethods.InParameters(Data.ClassName, methodName));
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            var inData = inParameters == null ? HostMethods.InParameters(Data.ClassName, methodName) : inParameters.Data;
            return new ManagementBaseObject(HostMethods.Invoke(this, methodName, inData));
        }

        /// <summary>The positional form: arguments in the declared order, out-parameters written back.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            var inData = HostMethods.InParameters(Data.ClassName, methodName);
            var names = inData.Props.Select(p => p.Name).ToList();
            for (int i = 0; i < names.Count && args != null && i < args.Length; i++)
                if (args[i] != null) inData[names[i]] = args[i];
            var outData = HostMethods.Invoke(this, methodName, inData);
            var outNames = outData.Props.Where(p => p.Name != "ReturnValue").Select(p => p.Name).ToList();
            for (int i = 0; args != null && i < outNames.Count && names.Count + i < args.Length; i++)
                args[names.Count + i] = Outward(outData[outNames[i]]);
            return outData["ReturnValue"];
        }

        public override string ToString() { return path.Path; }
    }

    public class ManagementClass : ManagementObject
    {
        readonly string className;
        readonly CimInstance classObject;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(null, null, null)
        {
            Scope = scope;
            // Only the class name is taken from the path. Its server and namespace are ignored,
            // and the scope alone decides where instances are looked up.
            className = path == null ? null : path.ClassName;
            classObject = new CimInstance(className);
        }

        public ManagementClass(ManagementPath path, ObjectGetOptions options) : this(null, path, options) { }

        internal override CimInstance Data
        {
            // The class object is an empty instance with no properties, so Properties and GetText
            // show no class definition, and writes to it are dropped.
            get { return classObject; }
            set { }
        }

        public ManagementObject CreateInstance()
        {
            if (className == null) throw new ManagementException("Invalid class ");
            return new ManagementObject(new CimInstance(className), Scope);
        }

        public ManagementObjectCollection GetInstances()
        {
            var sc = ManagementScope.OrLocal(Scope);
            return new ManagementObjectCollection(sc.Ns.OfClass(className).Select(i => Of(i, sc)));
        }

        public override string ToString() { return className; }
    }
}
