// Stand-in for a vCenter Server or an ESXi host, in memory, answering the stand-in VimService. Not VMware's code:
// it holds the inventory tree that a real server has, its login, and a property collector, and nothing more.
using System.Collections.Generic;
using System.Linq;
using System.Web.Services.Protocols;

namespace Vim25Api
{
    public class VimServer
    {
        public readonly ServiceContent Content = new ServiceContent();
        public readonly Dictionary<string, Dictionary<string, object>> Objects = new Dictionary<string, Dictionary<string, object>>();
        public readonly string User;
        public readonly string Password;
        public int PageSize = 100;
        public int Sessions; // logged in and not yet logged out
        private readonly Dictionary<string, List<ObjectContent>> pages = new Dictionary<string, List<ObjectContent>>();
        private readonly Dictionary<string, ManagedObjectReference> datacenterOfHost = new Dictionary<string, ManagedObjectReference>();
        private int lastId;

        public VimServer(string productName, string version, string user, string password)
        {
            User = user;
            Password = password;
            Content.about = new AboutInfo { name = productName, version = version };
            Content.rootFolder = Folder("Datacenters");
            Content.propertyCollector = new ManagedObjectReference { type = "PropertyCollector", Value = "propertyCollector" };
            Content.sessionManager = new ManagedObjectReference { type = "SessionManager", Value = "SessionManager" };
        }

        public ManagedObjectReference AddDatacenter(string name)
        {
            ManagedObjectReference datacenter = Add("Datacenter", "datacenter", name);
            Objects[datacenter.Value]["hostFolder"] = Folder("host");
            Objects[datacenter.Value]["vmFolder"] = Folder("vm");
            Objects[datacenter.Value]["datastore"] = new ManagedObjectReference[0];
            Append(Content.rootFolder, "childEntity", datacenter);
            return datacenter;
        }

        public ManagedObjectReference AddHost(ManagedObjectReference datacenter, string name)
        {
            ManagedObjectReference host = Add("HostSystem", "host", name);
            Objects[host.Value]["vm"] = new ManagedObjectReference[0];
            ManagedObjectReference computeResource = Add("ComputeResource", "domain-s", name);
            Objects[computeResource.Value]["host"] = new[] { host };
            Append((ManagedObjectReference)Objects[datacenter.Value]["hostFolder"], "childEntity", computeResource);
            datacenterOfHost[host.Value] = datacenter;
            return host;
        }

        public ManagedObjectReference AddDatastore(ManagedObjectReference datacenter, string name)
        {
            ManagedObjectReference datastore = Add("Datastore", "datastore", name);
            Objects[datastore.Value]["summary"] = new DatastoreSummary { name = name };
            Append(datacenter, "datastore", datastore);
            return datastore;
        }

        public ManagedObjectReference AddVirtualMachine(ManagedObjectReference host, string name, string vmPathName, VirtualMachinePowerState powerState, params VirtualDisk[] disks)
        {
            ManagedObjectReference vm = Add("VirtualMachine", "vm", name);
            Objects[vm.Value]["config"] = new VirtualMachineConfigInfo { files = new VirtualMachineFileInfo { vmPathName = vmPathName }, hardware = new VirtualHardware { device = disks } };
            Objects[vm.Value]["datastore"] = disks.Select(disk => ((VirtualDeviceFileBackingInfo)disk.backing).datastore).Distinct().ToArray();
            Objects[vm.Value]["runtime.powerState"] = powerState;
            Append(host, "vm", vm);
            Append((ManagedObjectReference)Objects[datacenterOfHost[host.Value].Value]["vmFolder"], "childEntity", vm);
            return vm;
        }

        public static VirtualDisk Disk(ManagedObjectReference datastore, string fileName, string summary)
        {
            return new VirtualDisk { backing = new VirtualDiskFlatVer2BackingInfo { fileName = fileName, datastore = datastore }, deviceInfo = new Description { summary = summary } };
        }

        private ManagedObjectReference Add(string type, string prefix, string name)
        {
            ManagedObjectReference mor = new ManagedObjectReference { type = type, Value = prefix + "-" + ++lastId };
            Objects[mor.Value] = new Dictionary<string, object> { { "name", name } };
            return mor;
        }

        private ManagedObjectReference Folder(string name)
        {
            ManagedObjectReference folder = Add("Folder", "group", name);
            Objects[folder.Value]["childEntity"] = new ManagedObjectReference[0];
            return folder;
        }

        private void Append(ManagedObjectReference parent, string property, ManagedObjectReference child)
        {
            Dictionary<string, object> properties = Objects[parent.Value];
            properties[property] = ((ManagedObjectReference[])properties[property]).Concat(new[] { child }).ToArray();
        }

        // The property collector: from each ObjectSpec's object along its TraversalSpecs, each object once.
        internal RetrieveResult Retrieve(PropertyFilterSpec[] specSet)
        {
            List<ObjectContent> found = new List<ObjectContent>();
            foreach (PropertyFilterSpec spec in specSet)
            {
                Dictionary<string, TraversalSpec> named = new Dictionary<string, TraversalSpec>();
                foreach (ObjectSpec objectSpec in spec.objectSet)
                {
                    Name(objectSpec.selectSet, named);
                }
                HashSet<string> seen = new HashSet<string>();
                foreach (ObjectSpec objectSpec in spec.objectSet)
                {
                    Collect(spec, named, objectSpec.obj, objectSpec.skip, objectSpec.selectSet, seen, found);
                }
            }
            return Page(found);
        }

        internal RetrieveResult Continue(string token)
        {
            // An unknown or already used token throws KeyNotFoundException here, where a real
            // server answers with an InvalidArgument fault.
            List<ObjectContent> rest = pages[token];
            pages.Remove(token);
            return Page(rest);
        }

        /// <summary>
        /// Page size comes from PageSize alone, because the RetrieveOptions a caller passes never
        /// reach this class; a real server also honours their maxObjects.
        /// </summary>
        private RetrieveResult Page(List<ObjectContent> found)
        {
            if (found.Count == 0)
            {
                return null;
            }
            RetrieveResult result = new RetrieveResult { objects = found.Take(PageSize).ToArray() };
            if (found.Count > PageSize)
            {
                result.token = "token-" + ++lastId;
                pages[result.token] = found.Skip(PageSize).ToList();
            }
            return result;
        }

        private static void Name(SelectionSpec[] selectSet, Dictionary<string, TraversalSpec> named)
        {
            foreach (TraversalSpec traversal in (selectSet ?? new SelectionSpec[0]).OfType<TraversalSpec>())
            {
                if (traversal.name != null)
                {
                    if (named.ContainsKey(traversal.name))
                    {
                        continue;
                    }
                    named[traversal.name] = traversal;
                }
                Name(traversal.selectSet, named);
            }
        }

        private void Collect(PropertyFilterSpec spec, Dictionary<string, TraversalSpec> named, ManagedObjectReference obj, bool skip, SelectionSpec[] selectSet, HashSet<string> seen, List<ObjectContent> found)
        {
            if (!seen.Add(obj.Value))
            {
                return;
            }
            Dictionary<string, object> properties = Objects[obj.Value];
            // Property and traversal specs match only their exact type here, while a real server
            // also applies them to subtypes, such as a ClusterComputeResource under a
            // ComputeResource spec.
            PropertySpec propertySpec = spec.propSet.FirstOrDefault(p => p.type == obj.type);
            if (!skip && propertySpec != null)
            {
                // Paths are looked up as whole keys, so only paths stored verbatim, such as
                // runtime.powerState, can be read. A real server resolves nested paths such as
                // config.hardware, which throw InvalidProperty here.
                found.Add(new ObjectContent
                {
                    obj = obj,
                    propSet = propertySpec.pathSet.Select(path => new DynamicProperty
                    {
                        name = path,
                        val = properties.ContainsKey(path) ? properties[path] : throw new SoapException("InvalidProperty: " + path, SoapException.ClientFaultCode),
                    }).ToArray(),
                });
            }
            foreach (SelectionSpec selection in selectSet ?? new SelectionSpec[0])
            {
                TraversalSpec traversal = selection as TraversalSpec ?? named[selection.name];
                if (traversal.type != obj.type || !properties.ContainsKey(traversal.path))
                {
                    continue;
                }
                object next = properties[traversal.path];
                foreach (ManagedObjectReference child in next as ManagedObjectReference[] ?? new[] { (ManagedObjectReference)next })
                {
                    Collect(spec, named, child, traversal.skip, traversal.selectSet, seen, found);
                }
            }
        }
    }
}
