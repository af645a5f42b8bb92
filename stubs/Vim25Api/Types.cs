// Stand-in for VMware's generated vSphere Web Services proxy (namespace Vim25Api), which can't be had here:
// only the data types and fields that VmwareBackup calls, named as its calls name them. Not VMware's code.
namespace Vim25Api
{
    public class ManagedObjectReference
    {
        public string type;
        public string Value;
    }

    public class AboutInfo
    {
        public string name;
        public string version;
    }

    public class ServiceContent
    {
        public AboutInfo about;
        public ManagedObjectReference rootFolder;
        public ManagedObjectReference propertyCollector;
        public ManagedObjectReference sessionManager;
    }

    public class DynamicProperty
    {
        public string name;
        public object val;
    }

    public class ObjectContent
    {
        public ManagedObjectReference obj;
        public DynamicProperty[] propSet;
    }

    public class SelectionSpec
    {
        public string name;
    }

    public class TraversalSpec : SelectionSpec
    {
        public string type;
        public string path;
        public bool skip;
        public SelectionSpec[] selectSet;
    }

    public class PropertySpec
    {
        public string type;
        public string[] pathSet;
    }

    public class ObjectSpec
    {
        public ManagedObjectReference obj;
        public bool skip;
        public SelectionSpec[] selectSet;
    }

    public class PropertyFilterSpec
    {
        public PropertySpec[] propSet;
        public ObjectSpec[] objectSet;
    }

    /// <summary>
    /// Empty here, so no page limit can be sent, whereas the vSphere API's RetrieveOptions has a
    /// maxObjects field that caps each page.
    /// </summary>
    public class RetrieveOptions
    {
    }

    public class RetrieveResult
    {
        public string token;
        public ObjectContent[] objects;
    }

    public class TaskInfo
    {
        public object result;
    }

    public class VirtualMachineConfigInfo
    {
        public VirtualMachineFileInfo files;
        public VirtualHardware hardware;
    }

    public class VirtualMachineFileInfo
    {
        public string vmPathName;
        public string snapshotDirectory;
        public string suspendDirectory;
        public string logDirectory;
    }

    public class VirtualHardware
    {
        public VirtualDevice[] device;
    }

    public class Description
    {
        public string summary;
    }

    public class VirtualDevice
    {
        public VirtualDeviceBackingInfo backing;
        public Description deviceInfo;
    }

    public class VirtualDisk : VirtualDevice
    {
    }

    public class VirtualDeviceBackingInfo
    {
    }

    public class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo
    {
        public string fileName;
        public ManagedObjectReference datastore;
    }

    public class VirtualDiskFlatVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public VirtualDiskFlatVer2BackingInfo parent;
        public string changeId;
    }

    public class VirtualMachineSnapshotInfo
    {
        public VirtualMachineSnapshotTree[] rootSnapshotList;
    }

    public class VirtualMachineSnapshotTree
    {
        public VirtualMachineSnapshotTree[] childSnapshotList;
    }

    public class DiskChangeInfo
    {
        public DiskChangeExtent[] changedArea;
    }

    /// <summary>
    /// Only length is kept here; the API's DiskChangeExtent also carries start, the offset of the
    /// changed area.
    /// </summary>
    public class DiskChangeExtent
    {
        public long length;
    }

    public class DatastoreSummary
    {
        public string name;
    }

    public enum VirtualMachinePowerState
    {
        poweredOff,
        poweredOn,
        suspended,
    }
}
