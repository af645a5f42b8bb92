/*
 * Queries a vSphere server's inventory through its property collector. A filter spec names a
 * starting object, the traversal to follow from it and the properties wanted per type, and
 * retrievePropertiesEx gathers every page of the answer. For virtual machines the walk starts at
 * the root folder and passes through folders, datacenters, compute resources, resource pools and
 * hosts. Only VirtualMachine objects get a property spec, so only they are reported. The listing
 * and lookup methods catch every exception, write it to Trace, and keep whatever they had
 * gathered; the lookup returns null.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Vim25Api;

namespace VmwareBackup
{
    public partial class Vmware
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder returnedValue, int size, string filePath);

        private void writetrace(string message)
        {
            Trace.WriteLine(message);
        }

        private ObjectContent[] retrievePropertiesEx(ref VimService service, ManagedObjectReference collector, PropertyFilterSpec[] specs)
        {
            List<ObjectContent> objects = new List<ObjectContent>();
            // Each result carries a token while more objects remain. A null result means nothing
            // matched and leaves the array empty. Example: four matches with a page size of one
            // take this call plus three continuations.
            RetrieveResult result = service.RetrievePropertiesEx(collector, specs, new RetrieveOptions());
            while (result != null)
            {
                objects.AddRange(result.objects);
                if (result.token == null)
                {
                    break;
                }
                result = service.ContinueRetrievePropertiesEx(collector, result.token);
            }
            return objects.ToArray();
        }

        private ObjectContent[] RetrieveFrom(ref VimService service, ManagedObjectReference collector, ManagedObjectReference obj, SelectionSpec[] selectSet, string[][] typeinfo)
        {
            PropertyFilterSpec propertyFilterSpec = new PropertyFilterSpec();
            propertyFilterSpec.propSet = BuildPropertySpecArray(typeinfo);
            // With skip false, obj itself is reported when its type has a property spec. selectSet
            // may be null, in which case no traversal is made.
            propertyFilterSpec.objectSet = new ObjectSpec[] { new ObjectSpec() };
            propertyFilterSpec.objectSet[0].obj = obj;
            propertyFilterSpec.objectSet[0].skip = false;
            propertyFilterSpec.objectSet[0].selectSet = selectSet;
            return retrievePropertiesEx(ref service, collector, new PropertyFilterSpec[] { propertyFilterSpec });
        }

        private ObjectContent[] GetObjectProperties(ref VimService service, ref ServiceContent _sic, ManagedObjectReference collector, ManagedObjectReference obj, string[] properties)
        {
            // With no traversal, only obj is visited. Example: a VirtualMachine asked for name
            // gives a spec of type VirtualMachine with pathSet [name].
            return RetrieveFrom(ref service, collector, obj, null, new string[][] { new[] { obj.type }.Concat(properties).ToArray() });
        }

        private object[] getProperties(ref ServiceContent _sic, ref VimService service, ManagedObjectReference obj, string[] properties)
        {
            // Each value is placed at its name's position in properties, so the caller's order
            // holds whatever order the server answers in. A property the server omits stays null,
            // and with a repeated name only its first position is filled.
            object[] values = new object[properties.Length];
            foreach (ObjectContent oc in GetObjectProperties(ref service, ref _sic, _sic.propertyCollector, obj, properties))
            {
                foreach (DynamicProperty dp in oc.propSet)
                {
                    values[Array.IndexOf(properties, dp.name)] = dp.val;
                }
            }
            return values;
        }

        private object GetDynamicProperty(ref VimService service, ref ServiceContent _sic, ManagedObjectReference obj, string property)
        {
            return getProperties(ref _sic, ref service, obj, new string[] { property })[0];
        }

        private PropertySpec[] BuildPropertySpecArray(string[][] typeinfo)
        {
            // Each row is a type followed by its paths: [VirtualMachine, name, runtime.powerState]
            // becomes one spec with two paths.
            return typeinfo.Select(row => new PropertySpec { type = row[0], pathSet = row.Skip(1).ToArray() }).ToArray();
        }

        private SelectionSpec[] buildFullTraversal()
        {
            // The specs refer to one another by name, which lets visitFolders recurse into nested
            // folders and rpToRp into nested pools. A VM is reachable both through its
            // datacenter's vmFolder and through its host's vm list.
            return new SelectionSpec[]
            {
                Traversal("visitFolders", "Folder", "childEntity", "visitFolders", "dcToHf", "dcToVmf", "crToH", "crToRp", "HToVm", "rpToVm"),
                Traversal("dcToVmf", "Datacenter", "vmFolder", "visitFolders"),
                Traversal("dcToHf", "Datacenter", "hostFolder", "visitFolders"),
                Traversal("crToH", "ComputeResource", "host", "HToVm"),
                Traversal("crToRp", "ComputeResource", "resourcePool", "rpToRp", "rpToVm"),
                Traversal("rpToRp", "ResourcePool", "resourcePool", "rpToRp", "rpToVm"),
                Traversal("HToVm", "HostSystem", "vm", "visitFolders"),
                Traversal("rpToVm", "ResourcePool", "vm"),
            };
        }

        private TraversalSpec Traversal(string name, string type, string path, params string[] selectNames)
        {
            TraversalSpec traversalSpec = new TraversalSpec();
            traversalSpec.name = name;
            traversalSpec.type = type;
            traversalSpec.path = path;
            traversalSpec.skip = false;
            traversalSpec.selectSet = selectNames.Select(selectName => new SelectionSpec { name = selectName }).ToArray();
            return traversalSpec;
        }

        private ObjectContent[] GetVirtualMachineContents(ref VimService service, ref ServiceContent _sic, params string[] properties)
        {
            // Folders, datacenters, hosts and pools have no property spec, so they are walked but
            // not returned.
            return RetrieveFrom(ref service, _sic.propertyCollector, _sic.rootFolder, buildFullTraversal(), new string[][] { new[] { "VirtualMachine" }.Concat(properties).ToArray() });
        }

        private void GetVirtualMachines(ref VimService service, ref ServiceContent _sic, ref List<string> virtualmachine)
        {
            try
            {
                ObjectContent[] vms = GetVirtualMachineContents(ref service, ref _sic, "name");
                getvmfromdatacentre("", "", ref service, ref _sic, vms, ref virtualmachine);
            }
            catch (Exception ex)
            {
                writetrace("Error GetVirtualMachines" + ex.ToString());
            }
        }

        private void GetVirtualMachines_forvmcreation(ref VimService service, ref ServiceContent _sic, ref Hashtable virtualmachine, ref Hashtable virtualmachine_powerstate)
        {
            try
            {
                // For a name seen twice, the VM listed last wins. A VM lacking either property
                // makes First throw, which ends the loop and leaves out the VMs after it.
                foreach (ObjectContent oc in GetVirtualMachineContents(ref service, ref _sic, "name", "runtime.powerState"))
                {
                    string vmname = (string)oc.propSet.First(dp => dp.name.Equals("name")).val;
                    virtualmachine[vmname] = oc.obj.Value;
                    virtualmachine_powerstate[vmname] = oc.propSet.First(dp => dp.name.Equals("runtime.powerState")).val.ToString();
                }
            }
            catch (Exception ex)
            {
                writetrace("Error GetVirtualMachines_forvmcreation" + ex.ToString());
            }
        }

        private ManagedObjectReference FindVirtualMachine(string vmName, VimService service, ServiceContent _sic)
        {
            try
            {
                // Only name was requested, so propSet[0] holds it. The comparison is exact and
                // case-sensitive, and the first match wins.
                ObjectContent vm = GetVirtualMachineContents(ref service, ref _sic, "name").FirstOrDefault(oc => vmName.Equals(oc.propSet[0].val));
                return vm == null ? null : vm.obj;
            }
            catch (Exception ex)
            {
                writetrace("Error FindVirtualMachine" + ex.ToString());
                return null;
            }
        }
    }

    // Trusts a server certificate only when validation found no problem in it, as the comment above each use says.
    public class CertPolicy : ICertificatePolicy
    {
        public bool CheckValidationResult(ServicePoint srvPoint, X509Certificate certificate, WebRequest request, int certificateProblem)
        {
            return certificateProblem == 0;
        }
    }

    public class ScsiControllerInfo
    {
    }
}
