// Stand-in, not part of the product: the host's side of the WMI methods the library invokes.
// Each handler declares its in- and out-parameters and does the host's work on the model.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    internal class HostCall
    {
        public CimNamespace Ns;
        public CimInstance Target;
        public CimInstance In;
        public CimInstance Out;

        public string InString(string name) { return In[name] as string; }

        /// <summary>Answers through a finished Msvm_ConcreteJob, tied to what the job affected.</summary>
        public uint Job(params CimInstance[] affected)
        {
            var job = new CimInstance("Msvm_ConcreteJob");
            job.Props.Add(new CimProp { Name = "InstanceID", Type = "string", Key = true, Value = Guid.NewGuid().ToString().ToUpperInvariant() });
            // The job is already in the Completed state when the method returns 4096, so a caller
            // never sees it running. On a Hyper-V host, a job returned with 4096 may still be
            // running.
            job["JobState"] = (ushort)7;
            job["PercentComplete"] = (ushort)100;
            job["ErrorCode"] = (ushort)0;
            job["ErrorDescription"] = "";
            Ns.Add(job);
            foreach (var a in affected.Where(a => a != null))
                Ns.Associate("Msvm_AffectedJobElement", "AffectingElement", job, "AffectedElement", a);
            Out["Job"] = job.FullPath;
            return 4096;
        }

        /// <summary>Answers through a Msvm_ConcreteJob that ended in the Exception state, as the host's failed jobs do.</summary>
        public uint Failed(string description)
        {
            uint started = Job();
            var job = Ns.Resolve((string)Out["Job"]);
            job["JobState"] = (ushort)10;
            job["ErrorCode"] = (ushort)32768;
            job["ErrorDescription"] = description;
            return started;
        }
    }

    internal delegate uint HostHandler(HostCall call);

    internal static partial class HostMethods
    {
        class Method
        {
            public List<(string name, string type, bool array)> Ins, Outs;
            public HostHandler Handler;
        }

        static readonly Dictionary<string, Method> table = new Dictionary<string, Method>(StringComparer.OrdinalIgnoreCase);

        static List<(string, string, bool)> Decl(string decl)
        {
            return (decl ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(d =>
            {
                var parts = d.Trim().Split(':');
                string type = parts.Length > 1 ? parts[1] : "string";
                return (parts[0], type.TrimEnd('[', ']'), type.EndsWith("[]"));
            }).ToList();
        }

        static void Reg(string className, string method, string ins, string outs, HostHandler handler)
        {
            table[className + "." + method] = new Method { Ins = Decl(ins), Outs = Decl(outs), Handler = handler };
        }

        static Method Lookup(string className, string method)
        {
            Method m;
            if (!table.TryGetValue(className + "." + method, out m))
                throw new ManagementException("Method not found ");
            return m;
        }

        static CimInstance Params(List<(string name, string type, bool array)> decl)
        {
            var p = new CimInstance("__PARAMETERS");
            foreach (var d in decl) p.Props.Add(new CimProp { Name = d.name, Type = d.type, IsArray = d.array });
            p.Open = false;
            return p;
        }

        public static CimInstance InParameters(string className, string method)
        {
            return Params(Lookup(className, method).Ins);
        }

        public static CimInstance Invoke(ManagementObject target, string method, CimInstance inData)
        {
            bool isClass = target is ManagementClass;
            Method m = Lookup(target.Data.ClassName, method);
            var call = new HostCall { In = inData, Out = Params(m.Outs) };
            call.Out.Props.Insert(0, new CimProp { Name = "ReturnValue", Type = "uint32" });
            if (isClass)
                call.Ns = ManagementScope.OrLocal(target.Scope).Ns;
            else
            {
                call.Target = target.Stored ?? throw new ManagementException("Not found ");
                call.Ns = call.Target.Ns;
            }
            call.Out["ReturnValue"] = m.Handler(call);
            return call.Out;
        }

        static HostMethods()
        {
            RegisterWin32();
            RegisterVirtualMachines();
            RegisterStorage();
            RegisterCheckpoints();
            RegisterIscsi();
        }

        static CimInstance New(CimNamespace ns, string className, params (string name, object value, bool key)[] props)
        {
            var inst = new CimInstance(className);
            foreach (var (name, value, key) in props)
            {
                inst[name] = value;
                inst.Find(name).Key = key;
            }
            return ns.Add(inst);
        }

        static void RegisterWin32()
        {
            Reg("Win32_Process", "Create", "CommandLine,CurrentDirectory,ProcessStartupInformation:object", "ProcessId:uint32", c =>
            {
                // No process is started: the command line is only recorded, and CurrentDirectory
                // and ProcessStartupInformation are ignored. The id is the largest known ProcessId
                // plus 4; with no Win32_Process instances it is 1000 + 4 = 1004.
                uint id = (uint)(c.Ns.OfClass("Win32_Process").Select(p => Convert.ToUInt32(p["ProcessId"])).DefaultIfEmpty(1000u).Max() + 4);
                New(c.Ns, "Win32_Process", ("Handle", id.ToString(), true), ("ProcessId", id, false), ("CommandLine", c.InString("CommandLine"), false),
                    ("Name", (c.InString("CommandLine") ?? "").Split(' ')[0], false));
                c.Out["ProcessId"] = id;
                return 0;
            });
            Reg("Win32_Share", "Create", "Path,Name,Type:uint32,MaximumAllowed:uint32,Description,Password,Access:object", "", c =>
            {
                if (c.Ns.OfClass("Win32_Share").Any(s => string.Equals((string)s["Name"], c.InString("Name"), StringComparison.OrdinalIgnoreCase)))
                    return 22; // duplicate share
                if (string.IsNullOrEmpty(c.InString("Path")) || string.IsNullOrEmpty(c.InString("Name"))) return 21;
                // Password and Access are accepted as parameters but never stored on the share.
                New(c.Ns, "Win32_Share", ("Name", c.InString("Name"), true), ("Path", c.InString("Path"), false), ("Type", c.In["Type"] ?? 0u, false),
                    ("Description", c.InString("Description"), false), ("MaximumAllowed", c.In["MaximumAllowed"], false), ("AllowMaximum", c.In["MaximumAllowed"] == null, false),
                    ("Caption", c.InString("Name"), false));
                return 0;
            });
            Reg("Win32_Share", "Delete", "", "", c => { c.Ns.Remove(c.Target); return 0; });
            Reg("Win32_Service", "StartService", "", "", c =>
            {
                if ((string)c.Target["State"] == "Running") return 10; // already running
                c.Target["State"] = "Running"; c.Target["Started"] = true;
                return 0;
            });
            Reg("Win32_Service", "StopService", "", "", c =>
            {
                if ((string)c.Target["State"] == "Stopped") return 5; // cannot accept control
                c.Target["State"] = "Stopped"; c.Target["Started"] = false;
                return 0;
            });
            // Shutdown and Reboot only change Status; the host keeps running and no privilege is
            // needed.
            Reg("Win32_OperatingSystem", "Shutdown", "", "", c => { c.Target["Status"] = "Shutting down"; return 0; });
            Reg("Win32_OperatingSystem", "Reboot", "", "", c => { c.Target["Status"] = "Rebooting"; return 0; });
        }
    }
}
