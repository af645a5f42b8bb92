/*
 * Connects to a vSphere SOAP endpoint and answers backup questions about virtual machines. It
 * checks whether disks sit on delta (parent-linked) chains, how deep a snapshot tree runs, how
 * many bytes changed since a stored change ID, whether disk file names hold non-ASCII characters,
 * and which VMs exist under each datacenter and host. Each public entry point builds its own
 * VimService, sets process-wide ServicePointManager TLS and certificate settings, and reads
 * ServiceContent from the ServiceInstance object. It then logs in, does its work and logs out. The
 * private helpers take a logged-in VimService and ServiceContent by reference from such a caller.
 * Most failures are written through writetrace and turned into false, zero, an error string or a
 * skipped item instead of being rethrown.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using Vim25Api;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Globalization;

namespace VmwareBackup
{
    public partial class Vmware
    {
        /// <summary>
        /// Returns true as soon as any VirtualDisk with a .vmdk file backing has a non-null parent
        /// backing, meaning that disk is a child in a delta chain. It returns false when no disk
        /// has a parent, and also when reading the config or any cast throws.
        /// </summary>
        private bool isDeltaDiskCase(ref ServiceContent _sic, ref VimService service, ManagedObjectReference moRef)
        {
            writetrace("entered isDeltaDiskCase");
            try
            {
                Vim25Api.VirtualMachineConfigInfo configInfo = (Vim25Api.VirtualMachineConfigInfo)GetDynamicProperty(ref service, ref _sic, moRef, "config");
                foreach (Vim25Api.VirtualDevice device in configInfo.hardware.device)
                {
                    // An exact type comparison, so only devices whose runtime type is VirtualDisk
                    // itself are examined; subclasses would not match.
                    if (device.GetType() == typeof(Vim25Api.VirtualDisk))
                    {
                        Vim25Api.VirtualDeviceBackingInfo backing = device.backing;
                        // The cast assumes every non-null disk backing is file-based. A backing of
                        // another type throws InvalidCastException, which ends the whole scan and
                        // makes the method return false.
                        if (backing != null && ((Vim25Api.VirtualDeviceFileBackingInfo)backing).fileName.ToLower().EndsWith(".vmdk"))
                        {
                            // Like the cast above, a .vmdk backing that is not FlatVer2 throws
                            // here and the method returns false without checking the remaining
                            // disks.
                            Vim25Api.VirtualDiskFlatVer2BackingInfo root = (Vim25Api.VirtualDiskFlatVer2BackingInfo)backing;

                            if (root != null && root.parent != null)
                            {
                                return true;  // Delta disk detected in parent chain
                            }
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                writetrace($"Error isDeltaDiskCase:: {ex}" + " , Failed to ascertain if delta disk exist, continuing assuming it's absent");
                return false;  // Exit the method on error
            }
        }

        /// <summary>
        /// Decides whether the disk chains are at least totalSnapCount + 1 links deep. One disk
        /// reaching that depth is enough. Otherwise the integer average chain depth over all
        /// counted disks must reach it. Any exception, including from the final division, yields
        /// false.
        /// </summary>
        private bool isDeltaDiskCase_diffimplementationMultiplesnap(ref ServiceContent _sic, ref VimService service, ManagedObjectReference moRef, TaskInfo taskInfo, int totalSnapCount = 0)
        {
            int vmdkCount = 0, chainedVMDK = 0;
            try
            {
                // The VM examined is the one returned in taskInfo.result, not the moRef argument.
                // The task must therefore have completed with a VM reference as its result, or the
                // cast throws and the method returns false.
                ManagedObjectReference vmMoRef = (ManagedObjectReference)(taskInfo.result);
                Vim25Api.VirtualMachineConfigInfo configInfo = (Vim25Api.VirtualMachineConfigInfo)GetDynamicProperty(ref service, ref _sic, vmMoRef, "config");
                foreach (Vim25Api.VirtualDevice device in configInfo.hardware.device)
                {
                    if (device.GetType() == typeof(Vim25Api.VirtualDisk))
                    {
                        Vim25Api.VirtualDeviceBackingInfo backing = device.backing;
                        if (backing != null && ((Vim25Api.VirtualDeviceFileBackingInfo)backing).fileName.ToLower().EndsWith(".vmdk"))
                        {
                            int snapCount = 0;
                            Vim25Api.VirtualDiskFlatVer2BackingInfo root = (Vim25Api.VirtualDiskFlatVer2BackingInfo)backing;
                            // Walks up the parent chain one backing at a time. snapCount is this
                            // disk's depth so far, chainedVMDK sums depths over all disks, and
                            // vmdkCount counts disks whose walk reached a base with no parent.
                            while (root != null)
                            {
                                root = root.parent;
                                if (root == null)
                                {
                                    //It is a leaf of disk tree, count the VMDKs
                                    vmdkCount++;
                                    break;
                                }
                                //Not a leaf, count the chained disks
                                snapCount++;
                                chainedVMDK++;
                                // With totalSnapCount 2 and a chain child -> p1 -> p2 -> base, the
                                // steps give snapCount 1, 2, then 3. At 3 the test 3 >= 3 holds
                                // and the method returns true before that disk is counted in
                                // vmdkCount.
                                if (snapCount >= totalSnapCount + 1)
                                {
                                    return true;
                                }
                                // Pauses the thread for one millisecond per parent link walked.
                                System.Threading.Thread.Sleep(1);
                            }
                        }
                    }
                }
                //Check if Combinational Size of chainedVMDKs/VMDKs is >= Than totalSnaps
                if (chainedVMDK / vmdkCount >= totalSnapCount + 1)
                {
                    // Reached only when no single disk hit the limit. For example, two disks with
                    // depths 2 and 1 and totalSnapCount 2 give 3 / 2 = 1 in integer division, and
                    // 1 < 3 gives false. With no counted disks the division by zero throws and the
                    // catch returns false.
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                writetrace($"Error isDeltaDiskCase:: {ex}" + " , Failed to ascertain if delta disk exist, continuing assuming it's absent");
                return false;  // Exit the method on error
            }
        }

        /// <summary>
        /// Counts snapshots along the first-child path of the snapshot tree. It starts at the first
        /// root snapshot and repeatedly descends into the first child. For roots [A] where A has
        /// children [B, C] and B has child [D], the result is 3 (A, B, D); C is never counted.
        /// </summary>
        private int GetCountofSnapsInSnapTree(ObjectContent[] snapshot)
        {
            int snaptreecount = 0;

            try
            {
                Vim25Api.VirtualMachineSnapshotInfo snapInfo = null;
                Vim25Api.VirtualMachineSnapshotTree[] snapTree = null;

                if (snapshot != null && snapshot.Length > 0)
                {
                    // Only the first returned object and its first property are read. That
                    // property must hold VirtualMachineSnapshotInfo, so the caller must have
                    // requested the snapshot info property alone or first.
                    DynamicProperty[] props = snapshot[0].propSet;
                    if (props != null && props.Length > 0)
                    {
                        snapInfo = (Vim25Api.VirtualMachineSnapshotInfo)props[0].val;
                        snapTree = snapInfo.rootSnapshotList;

                        // A null or empty rootSnapshotList leaves the count at 0. On an exception
                        // the count reached so far is returned.
                        while (snapTree != null && snapTree.Length > 0)
                        {
                            snaptreecount++;
                            Vim25Api.VirtualMachineSnapshotTree child = snapTree[0];
                            if ((child.childSnapshotList == null) || (child.childSnapshotList.Length == 0))
                            {
                                snapTree = null;
                            }
                            else
                            {
                                snapTree = child.childSnapshotList;
                            }
                        }
                    }
                }
                return snaptreecount;
            }
            catch (Exception ex)
            {
                writetrace("Exception while iterating snaptree: " + ex.ToString());
                return snaptreecount;
            }
        }
        /// <summary>
        /// Converts a size text such as "1.5 GB" into kilobytes. It parses the number with en-US
        /// rules, so commas are thousands separators and a period is the decimal point, multiplies
        /// by the unit in bytes, then divides by 1024.
        /// </summary>
        public ulong GetSizeinKiloBytesWithCulture(string formattedSize)
        {
            ulong sizeInBytes = 0;

            try
            {
                double tempnumber = 0;
                // The suffix order matters. "TB", "GB", "MB" and "KB" all end in "B", so the plain
                // "B" case must come last or it would catch them too. Text with none of these
                // suffixes returns 0.
                if (formattedSize.EndsWith("TB"))
                {
                    // TryParse leaves tempnumber at 0 when the number part does not parse, so bad
                    // text gives a size of 0 instead of an exception.
                    double.TryParse(formattedSize.Substring(0, formattedSize.IndexOf("TB")).Trim(), NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint, new CultureInfo("en-US"), out tempnumber);
                    // Example: "2 TB" gives 2 * 1099511627776 = 2199023255552 bytes, which is
                    // 2147483648 KB after the final division.
                    sizeInBytes = Convert.ToUInt64((tempnumber * 1099511627776));
                }
                else if (formattedSize.EndsWith("GB"))
                {
                    double.TryParse(formattedSize.Substring(0, formattedSize.IndexOf("GB")).Trim(), NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint, new CultureInfo("en-US"), out tempnumber);
                    sizeInBytes = Convert.ToUInt64((tempnumber * 1073741824));
                }
                else if (formattedSize.EndsWith("MB"))
                {
                    double.TryParse(formattedSize.Substring(0, formattedSize.IndexOf("MB")).Trim(), NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint, new CultureInfo("en-US"), out tempnumber);
                    // Example: "1,024 MB" parses as 1024 thanks to AllowThousands. 1024 * 1048576
                    // = 1073741824 bytes, which is 1048576 KB.
                    sizeInBytes = Convert.ToUInt64((tempnumber * 1048576));
                } // 1024*1024
                else if (formattedSize.EndsWith("KB"))
                {
                    double.TryParse(formattedSize.Substring(0, formattedSize.IndexOf("KB")).Trim(), NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint, new CultureInfo("en-US"), out tempnumber);
                    sizeInBytes = Convert.ToUInt64((tempnumber * 1024));
                }
                else if (formattedSize.EndsWith("B"))
                {
                    double.TryParse(formattedSize.Substring(0, formattedSize.IndexOf("B")).Trim(), NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint, new CultureInfo("en-US"), out tempnumber);
                    // Convert.ToUInt64 rounds a fractional byte count to the nearest whole number.
                    // A negative value cannot be parsed because AllowLeadingSign is not set.
                    sizeInBytes = Convert.ToUInt64(tempnumber);
                }
            }
            catch (Exception ex1)
            {
                // Null input or a conversion overflow lands here. The message and stack trace are
                // written to a fixed text file, which replaces any earlier content, and 0 is
                // returned.
                System.IO.File.WriteAllLines(@"D:\RestoreIssue.txt", new string[] { ex1.Message + Environment.NewLine + ex1.StackTrace });
                return 0;
            }

            // Integer division truncates, so "512 B" gives 0 and "1536 B" gives 1.
            return sizeInBytes / 1024; // hardcoded
        }

        /// <summary>
        /// For each disk in m_diskcollection (key is the vmdk path), it reads the stored change ID
        /// from backup.ini and asks the server for the areas changed up to snapshotreference. It
        /// sums their byte lengths and returns the total with a table of per-disk sizes keyed by
        /// vmdk path. Both the total and each per-disk size are divided by 64 and then by 1024,
        /// which is 65536.
        /// </summary>
        private Tuple<ulong, Hashtable> CalculateTotalVmdkSize(VimService _service, Hashtable m_diskcollection, Hashtable m_datastorecollection, string vmname, string backuppath, string backuploc, ManagedObjectReference entityreference, ManagedObjectReference snapshotreference)
        {
            Hashtable changedVmdks = new Hashtable();
            DiskChangeInfo changes = null;
            ulong totalSize = 0;
            // Enumerating a Hashtable visits each key once, so changedVmdks.Add cannot meet a
            // duplicate path from this loop.
            var enumerator = m_diskcollection.GetEnumerator();
            while (enumerator.MoveNext())
            {
                writetrace("CalculateTotalVmdkSize for Incremental operation started ");
                string vmdkPath = enumerator.Key.ToString();
                string changeId = "*";

                try
                {
                    string datastoreName = (string)m_datastorecollection[vmdkPath];
                }
                catch
                { }
                string vmdkName = enumerator.Value.ToString();
                StringBuilder maxblocksvalue = new StringBuilder(255);

                // Square brackets in the datastore-qualified path are replaced with '#' before it
                // is used as an INI key. For example, "[ds1] vm/vm.vmdk" becomes "#ds1#
                // vm/vm.vmdk". The section name is the VM name.
                string escapedvmdkpath = vmdkPath;
                escapedvmdkpath = escapedvmdkpath.Replace('[', '#');
                escapedvmdkpath = escapedvmdkpath.Replace(']', '#');
                // A missing key yields the empty default. The buffer holds at most 255 characters,
                // so longer stored values are cut off.
                GetPrivateProfileString(vmname, escapedvmdkpath, "", maxblocksvalue, 255, backuppath + "\\" + "backup.ini");
                changeId = maxblocksvalue.ToString();
                bool issplit = false;
                string[] sizestrings = null;
                writetrace("Incremental operation started before split");
                try
                {
                    // Split does not throw on a non-null string, so issplit is always true here. A
                    // value with two or more fields is treated as change ID plus start offset. A
                    // value without the separator goes to the else branch.
                    sizestrings = changeId.Split('\u0006');
                    issplit = true;
                }
                catch (Exception)
                {
                    issplit = false;
                }

                bool queryfailed = false;
                if (issplit)
                {
                    if (sizestrings.Length > 1)
                    {
                        // A second field that is not an integer throws outside any try, and the
                        // exception leaves the whole method.
                        int startingpos = Convert.ToInt32(sizestrings[1]);

                        try
                        {
                            changes = _service.QueryChangedDiskAreas(entityreference, snapshotreference, startingpos, 0, sizestrings[0]);
                        }
                        catch (Exception)
                        {
                            writetrace("Incremental operation error_query reached");
                            queryfailed = true;
                        }
                    }
                    else
                    {
                        writetrace("Incremental operation else");
                        try
                        {
                            // Without a stored offset, the query starts at byte offset 2000 of the
                            // disk and uses the whole stored value as the change ID.
                            changes = _service.QueryChangedDiskAreas(entityreference, snapshotreference, 2000, 0, changeId);
                        }
                        catch (Exception)
                        {
                            writetrace("Incremental operation else error_query reached");
                            queryfailed = true;
                        }
                    }
                }

                bool haschanges = true;
                try
                {
                    // Probes for a usable result. A null result or a null changedArea throws here
                    // and marks the disk as having no changes.
                    long a = changes.changedArea.Length;
                }
                catch (Exception)
                {
                    writetrace("No changes to incremental backup");
                    haschanges = false;
                }

                // A failed query skips the disk. Without this check, changes could still hold the
                // previous disk's result, because the variable is declared outside the loop.
                if (!queryfailed)
                {
                    if (haschanges)
                    {
                        try
                        {
                            ulong changedsizes = 0;
                            for (long i = 0; i < changes.changedArea.Length; i++)
                            {
                                long length = changes.changedArea[i].length;
                                changedsizes = changedsizes + Convert.ToUInt64(length);
                            }
                            totalSize = totalSize + changedsizes;
                            // Each disk's own bytes are divided separately, so rounding can differ
                            // from the total. For example, disks with 100000 and 40000 changed
                            // bytes give 1 and 0, while the total 140000 / 65536 gives 2.
                            changedVmdks.Add(vmdkPath, changedsizes / 64 / 1024);
                            writetrace("Incremental changes size : " + totalSize.ToString());
                        }
                        catch(Exception ex)
                        { writetrace("Incremental changes error" + ex.ToString()); }
                    }
                }
            }
            // The running total is in bytes until this line. Example: 1048576 + 65536 = 1114112
            // bytes gives 1114112 / 64 / 1024 = 17.
            totalSize = totalSize / 64 / 1024;
            return new Tuple<ulong, Hashtable>(totalSize, changedVmdks);
        }

        /// <summary>
        /// Certificate callback used by every entry point. It accepts a server certificate only
        /// when .NET reports no SSL policy errors, whatever the method name suggests.
        /// </summary>
        private bool AcceptAllCertifications(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Logs in to the given host and fills virtualmachine and virtualmachine_powerstate through
        /// GetVirtualMachines_forvmcreation. It reports the server version through version. A login
        /// failure puts the full exception text in error. Any other failure puts only the message
        /// there.
        /// </summary>
        public void GetVMwaremachines_forvmcreation(string ipaddress, string username, string password, string port, ref Hashtable virtualmachine, ref Hashtable virtualmachine_powerstate, ref string error, ref string version)
        {
            try
            {
                writetrace("Entered GetVMwaremachines_forvmcreation");
                ManagedObjectReference SIC = new ManagedObjectReference();
                // These ServicePointManager settings are process-wide and affect every HTTPS
                // request in the process. Assigning with = first resets the callback list, so
                // repeated calls keep two handlers instead of adding more. Both handlers apply the
                // same no-errors rule.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);
                ServicePointManager.DefaultConnectionLimit = 99;
                {
                    // Trust an SSL server certificate only when its automatic validation passes.
                    ServicePointManager.ServerCertificateValidationCallback +=
                        delegate (object sender, X509Certificate cert,
                                  X509Chain chain, SslPolicyErrors sslPolicyErrors)
                        { return sslPolicyErrors == SslPolicyErrors.None; };
                }

                // Lets ensure we only negiotiate TLS 1.x here
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // Lets set the global default policy to be the same as xsi:, and to trust only an SSL certificate that validates
                ServicePointManager.CertificatePolicy = new CertPolicy();

                // The ServiceInstance managed object is the fixed entry point of the vSphere API.
                // RetrieveServiceContent on it returns the session manager, root folder and
                // property collector used below.
                SIC.type = "ServiceInstance";
                SIC.Value = "ServiceInstance";

                VimService service;
                service = new VimService();
                // SoapHttpClientProtocol.Timeout is in milliseconds, so each SOAP call may wait up
                // to 60000 seconds.
                service.Timeout = 60000000;
                service.Url = "https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk";
                // The cookie container keeps the session cookie set by Login, so later calls on
                // this VimService run inside the logged-in session.
                service.CookieContainer = new System.Net.CookieContainer();

                // This call sits outside the inner try, so an unreachable host or a bad URL goes
                // to the outer catch and sets error to the exception message.
                ServiceContent _sic = service.RetrieveServiceContent(SIC);
                version = _sic.about.version;

                try
                {
                    service.Login(_sic.sessionManager, username, password, null);
                }
                catch (System.Exception ex)
                {
                    error = ex.ToString();
                    writetrace("error in connect reconnecting GetVMwaremachines" + ex.ToString());
                    return;
                }
                // Runs only after a successful login. Logout is attempted afterwards, and a Logout
                // failure is only traced.
                GetVirtualMachines_forvmcreation(ref service, ref _sic, ref virtualmachine, ref virtualmachine_powerstate);
                try
                {
                    service.Logout(_sic.sessionManager);
                }
                catch (Exception ex)
                {
                    writetrace("Error in Logout" + ex.ToString());
                }
            }
            catch (Exception ex)
            {
                writetrace("Error GetVMwaremachines_forvmcreation" + ex.ToString());
                error = ex.Message;
            }
        }

        /// <summary>
        /// Lists VMs on a standalone ESXi host into virtualmachine through GetVirtualMachines. It
        /// sets error and returns early when the endpoint cannot be reached, is not ESXi, or
        /// rejects the login.
        /// </summary>
        public void GetVMwaremachines(string ipaddress, string username, string password, string port, ref List<string> virtualmachine, ref string error, ref string version)
        {
            try
            {
                writetrace("Eentered GetVMwaremachines");
                ManagedObjectReference SIC = new ManagedObjectReference();
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);
                ServicePointManager.DefaultConnectionLimit = 99;
                {
                    // Trust an SSL server certificate only when its automatic validation passes.
                    ServicePointManager.ServerCertificateValidationCallback +=
                        delegate (object sender, X509Certificate cert,
                                  X509Chain chain, SslPolicyErrors sslPolicyErrors)
                        { return sslPolicyErrors == SslPolicyErrors.None; };
                }

                // Lets ensure we only negiotiate TLS 1.x here
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // Lets set the global default policy to be the same as xsi:, and to trust only an SSL certificate that validates
                ServicePointManager.CertificatePolicy = new CertPolicy();

                SIC.type = "ServiceInstance";
                SIC.Value = "ServiceInstance";

                VimService service;
                service = new VimService();
                service.Timeout = 60000000;
                writetrace("Entered GetVMwaremachines ");
                service.Url = "https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk";
                service.CookieContainer = new System.Net.CookieContainer();

                ServiceContent _sic;
                try
                {
                    _sic = service.RetrieveServiceContent(SIC);

                }
                catch (System.Exception ex)
                {
                    error = ex.Message;
                    return;
                }
                // The product name is matched case-insensitively. A vCenter endpoint is refused
                // here before any login is attempted.
                if (!_sic.about.name.ToLower().Contains("esxi"))
                {
                    error = "Please enter ESXi Username/Password";
                    return;
                }
                version = _sic.about.version;

                try
                {
                    service.Login(_sic.sessionManager, username, password, null);
                }
                catch (System.Exception ex)
                {
                    error = ex.Message;
                    return;
                }
                // Only reached after login succeeded. Exceptions from the listing go to the outer
                // catch, which traces them but leaves error unchanged.
                GetVirtualMachines(ref service, ref _sic, ref virtualmachine);
                try
                {
                    service.Logout(_sic.sessionManager);
                }
                catch (Exception ex)
                {
                    writetrace("Error in Logout" + ex.ToString());
                }

            }
            catch (Exception ex)
            {
                writetrace("Error GetVMwaremachines" + ex.ToString());
            }
        }

        /// <summary>
        /// Logs in, finds the named VM with FindVirtualMachine and submits a power-off task, or a
        /// power-on task when powerOff is false. There is no outer try: failures while retrieving
        /// service content, finding the VM or submitting the task propagate to the caller, and in
        /// that case Logout is skipped.
        /// </summary>
        public void VMPowerState(string vmName, string ipaddress, string username, string password, string port, bool powerOff = true)
        {
            VimService service;
            ManagedObjectReference SIC = new ManagedObjectReference();
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);
            ServicePointManager.DefaultConnectionLimit = 99;
            {
                // Trust an SSL server certificate only when its automatic validation passes.
                ServicePointManager.ServerCertificateValidationCallback +=
                    delegate(object sender, X509Certificate cert,
                              X509Chain chain, SslPolicyErrors sslPolicyErrors)
                { return sslPolicyErrors == SslPolicyErrors.None; };
            }

            // Lets ensure we only negiotiate TLS 1.x here
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Lets set the global default policy to be the same as xsi:, and to trust only an SSL certificate that validates
            ServicePointManager.CertificatePolicy = new CertPolicy();

            SIC.type = "ServiceInstance";
            SIC.Value = "ServiceInstance";
            service = new VimService();
            service.Timeout = 60000000;
            service.Url = "https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk";
            service.CookieContainer = new System.Net.CookieContainer();

            // Unlike the other entry points, a failure here is not caught and goes straight to the
            // caller.
            ServiceContent _sic = service.RetrieveServiceContent(SIC);
            try
            {
                service.Login(_sic.sessionManager, username, password, null);
            }
            catch (System.Exception ex)
            {
                writetrace("VMPowerState : error in Login" + ex.ToString());
                return;
            }

            ManagedObjectReference virtualMachineMor = FindVirtualMachine(vmName, service, _sic);
            if (virtualMachineMor != null)
            {
                if (powerOff)
                {
                    // The task reference returned by the server is not kept or waited on. The
                    // trace line records that the request was sent, not how the task ended.
                    service.PowerOffVM_Task(virtualMachineMor);
                    writetrace("Virtual machine '" + vmName + "' turned off successfully.");
                }
                else
                {
                    service.PowerOnVM_Task(virtualMachineMor, null);
                    writetrace("Virtual machine '" + vmName + "' turned on successfully.");
                }
            }
            else
            {
                writetrace("Virtual machine '" + vmName + "' not found.");
            }
            try
            {
                service.Logout(_sic.sessionManager);
            }
            catch (Exception ex)
            {
                writetrace("VMPowerState : error in Logout" + ex.ToString());
            }
        }

        /// <summary>
        /// Checks that the endpoint answers and accepts the credentials. On success it sets success
        /// to the product name and version to the version string, then logs out. Connection and
        /// login failures set error to the exception message. Other failures are only traced.
        /// </summary>
        public void connect(string ipaddress, string username, string password, string port, ref string success, ref string error, ref string version)
        { 
            try
            {
                writetrace("Entered connect");
                ManagedObjectReference SIC = new ManagedObjectReference();
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);
                ServicePointManager.DefaultConnectionLimit = 99;
                {
                    // Trust an SSL server certificate only when its automatic validation passes.
                    ServicePointManager.ServerCertificateValidationCallback +=
                        delegate (object sender, X509Certificate cert,
                                  X509Chain chain, SslPolicyErrors sslPolicyErrors)
                        { return sslPolicyErrors == SslPolicyErrors.None; };
                }

                // Lets ensure we only negiotiate TLS 1.x here
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // Lets set the global default policy to be the same as xsi:, and to trust only an SSL certificate that validates
                ServicePointManager.CertificatePolicy = new CertPolicy();

                SIC.type = "ServiceInstance";
                SIC.Value = "ServiceInstance";

                VimService service;
                service = new VimService();
                service.Timeout = 60000000;
                service.Url = "https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk";
                service.CookieContainer = new System.Net.CookieContainer();

                ServiceContent _sic;
                try
                {
                    _sic = service.RetrieveServiceContent(SIC);
                }
                catch (System.Exception ex)
                {
                    error = ex.Message;
                    return;
                }
                version = _sic.about.version;

                try
                {
                    service.Login(_sic.sessionManager, username, password, null);
                }
                catch (System.Exception ex)
                {
                    error = ex.Message;
                    return;
                }
                // success is set only after Login returns, so a non-empty success means the
                // credentials were accepted.
                success = _sic.about.name;
                try
                {
                    service.Logout(_sic.sessionManager);
                }
                catch (Exception ex)
                {
                    writetrace("Error in Logout" + ex.ToString());
                }
            }
            catch (Exception ex)
            {
                writetrace("Error connect" + ex.ToString());
            }
        }

        public void getvmfromdatacentre(string dcname, string dcip, ref VimService service, ref ServiceContent _sic, ObjectContent[] ocary, ref List<string> vmamachines)
        {
            try
            {
                writetrace("Entered getvmfromdatacentre");
                try
                {
                    // A host with no VMs still produces one entry, built from fixed marker strings
                    // in the VM fields, as long as both names are non-empty. The same
                    // datacenter-name character check used for normal entries is not applied here.
                    if (ocary.Length == 0)
                    {
                        if (!(string.IsNullOrEmpty(dcname)) && !(string.IsNullOrEmpty(dcip)))
                        {
                            vmamachines.Add(dcname + "\u0006" + dcip + "\u0006" + "!!)*&%test!!)*&%" + "\u0006" + "!!)*&%test!!)*&%" + "\u0006" + "\u0008" + "!!)*&%test!!)*&%");
                        }
                        return;
                    }
                }
                catch
                {
                }

                foreach (ObjectContent oc in ocary)
                {
                    try
                    {
                        ManagedObjectReference mr = oc.obj;
                        // Each VM is handled in its own try. A VM whose config or datastore list
                        // cannot be read is traced and left out, and the loop continues with the
                        // next VM.
                        Vim25Api.VirtualMachineConfigInfo configInfo = (Vim25Api.VirtualMachineConfigInfo)GetDynamicProperty(ref service, ref _sic, mr, "config");
                        DynamicProperty[] dps = oc.propSet;
                        string vmname = "";
                        foreach (DynamicProperty dp in dps)
                        {
                            if (dp.name.Equals("name"))
                            {
                                vmname = (string)dp.val;
                            }
                        }
                        string[] fileinfos = new string[4];
                        if (configInfo != null)
                        {
                            fileinfos[0] = configInfo.files.vmPathName;
                            fileinfos[1] = configInfo.files.snapshotDirectory;
                            fileinfos[2] = configInfo.files.suspendDirectory;
                            fileinfos[3] = configInfo.files.logDirectory;
                        }

                        // Dereferences configInfo without the null check used just above. A VM
                        // with no config throws here and is skipped by the per-VM catch.
                        string vmPathName = configInfo.files.vmPathName;

                        // Each datastore's summary is fetched and any error is traced. The result
                        // does not affect the entry added for this VM.
                        ManagedObjectReference[] datastores = (ManagedObjectReference[])(getProperties(ref _sic, ref service, mr, new string[] { "datastore" })[0]);
                        foreach (ManagedObjectReference datastoreMO in datastores)
                        {
                            try
                            {
                                string datastorename = ((GetObjectProperties(ref service, ref _sic, _sic.propertyCollector, datastoreMO, new string[] { "summary" }))[0].propSet[0].val as Vim25Api.DatastoreSummary).name;
                            }
                            catch (Exception ex)
                            {
                                writetrace("Error in getvmfromdatacentre " + ex.ToString());
                            }
                        }

                        Vim25Api.VirtualHardware hardware = configInfo.hardware;
                        Vim25Api.VirtualDevice[] devices = hardware.device;

                        string storagesPathsandsizes = "";
                        if (devices != null)
                        {

                            // Every device is tried, not only disks. Devices without a file
                            // backing throw InvalidCastException at the cast below and are skipped
                            // silently by the empty catch.
                            for (int i = 0; i < devices.Length; i++)
                            {
                                try
                                {
                                    Vim25Api.VirtualDeviceBackingInfo backing = devices[i].backing;
                                    string storagesPaths = ((Vim25Api.VirtualDeviceFileBackingInfo)(backing)).fileName;

                                    // Only file names ending in .vmdk, compared
                                    // case-insensitively, contribute to the entry. Other
                                    // file-backed devices such as ISO images are passed over.
                                    if (storagesPaths.ToLower().EndsWith(".vmdk"))
                                    {
                                        string changeid = ((Vim25Api.VirtualDiskFlatVer2BackingInfo)(backing)).changeId;
                                        string Vmdksize = devices[i].deviceInfo.summary;
                                        // Disk summaries are appended in device order, so the
                                        // order of sizes in the entry follows the order of the
                                        // VM's devices.
                                        storagesPathsandsizes = storagesPathsandsizes + "\u0006" + Vmdksize;

                                        Vim25Api.VirtualDiskFlatVer2BackingInfo dstore = ((Vim25Api.VirtualDiskFlatVer2BackingInfo)(backing));
                                        ManagedObjectReference datastoreMo = dstore.datastore;

                                        Vim25Api.VirtualMachineConfigInfo datastoreObj = (Vim25Api.VirtualMachineConfigInfo)GetDynamicProperty(ref service, ref _sic, datastoreMo, "datastore");
                                        string ds = dstore.datastore.ToString();
                                        if (dstore != null)
                                        {
                                            // Walks the parent backings and appends their file
                                            // names to storagesPaths. That value is not part of
                                            // the entry added below.
                                            for (; (dstore = dstore.parent) != null; )
                                            {
                                                storagesPaths = storagesPaths + "\u0006" + dstore.fileName;
                                            }
                                        }
                                    }
                                }
                                catch
                                { }
                            }

                        }
                        // Entries are added only when the datacenter name contains none of \ / : *
                        // ? < > |, the characters Windows does not allow in file names. Otherwise
                        // the entry is traced but not added.
                        if (!(new[] { "\\", "/", ":", "*", "?", "<", ">", "|" }.Any(t => dcname.Contains(t))))
                        {
                            writetrace("check and added characters");
                            writetrace("checked for special characters " + dcname + "\u0006" + dcip + "\u0006" + vmname + "\u0006" + vmPathName + "\u0006" + "\u0008" + storagesPathsandsizes);
                            vmamachines.Add(dcname + "\u0006" + dcip + "\u0006" + vmname + "\u0006" + vmPathName + "\u0006" + "\u0008" + storagesPathsandsizes);
                        }
                        else
                        {
                            writetrace("checked for special characters " + dcname + "\u0006" + dcip + "\u0006" + vmname + "\u0006" + vmPathName + "\u0006" + "\u0008" + storagesPathsandsizes);
                        }
                    }
                    catch (Exception ex)
                    {
                        writetrace("Error getvmfromdatacentre forloop " + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                writetrace("Error getvmfromdatacentre " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns true when any VirtualDisk with a file backing ending in .vmdk has a file name
        /// containing a character above code 127. Example: a name with a Cyrillic or accented
        /// letter. It returns false when none does, and also when the config cannot be read or a
        /// cast throws.
        /// </summary>
        private bool UnicodeVmdkCheck(ref ServiceContent _sic, ref VimService service, ManagedObjectReference moRef)
        {
            writetrace("entered UnicodeVmdkCheck");
            try
            {
                Vim25Api.VirtualMachineConfigInfo configInfo = (Vim25Api.VirtualMachineConfigInfo)GetDynamicProperty(ref service, ref _sic, moRef, "config");
                foreach (Vim25Api.VirtualDevice device in configInfo.hardware.device)
                {
                    if (device.GetType() == typeof(Vim25Api.VirtualDisk))
                    {
                        Vim25Api.VirtualDeviceBackingInfo backing = device.backing;
                        if (backing != null)
                        {
                            string fileName = ((Vim25Api.VirtualDeviceFileBackingInfo)backing).fileName;
                            // The .vmdk suffix is checked before ContainsUnicode, so non-disk file
                            // names are never tested.
                            if (fileName.ToLower().EndsWith(".vmdk") && ContainsUnicode(fileName))
                            {
                                writetrace("Unicode characters detected in VMDK file: " + fileName);
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                writetrace("Error UnicodeVmdkCheck:: " + ex.ToString());
                return false;
            }

        }

        /// <summary>
        /// Reports whether any UTF-16 code unit in the string is above 127, that is, outside 7-bit
        /// ASCII. Null or empty input is traced and returns false rather than throwing.
        /// </summary>
        private bool ContainsUnicode(string input)
        {
            try
            {
                if (string.IsNullOrEmpty(input))
                    throw new ArgumentException("Input cannot be null or empty.");
                // Surrogate pairs and every accented or non-Latin character exceed 127, so
                // "café.vmdk" returns true and "cafe.vmdk" returns false.
                return input.Any(c => c > 127);
            }
            catch (ArgumentException ex)
            {
                writetrace("Argument exception in ContainsUnicode : " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                writetrace("An error occurred in ContainsUnicode : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Enumerates VMs across a vCenter inventory in three levels. It fetches every datacenter
        /// under the root folder, then every host under each datacenter, then every VM under each
        /// host. getvmfromdatacentre appends one entry per VM, or one marker entry per VM-less
        /// host, to virtualmachine.
        /// </summary>
        public void GetVMdatastore(string ipaddress, string username, string password, string port, ref List<string> virtualmachine, ref string error, ref string version)
        {
            try
            {
                ManagedObjectReference SIC = new ManagedObjectReference();
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);
                ServicePointManager.DefaultConnectionLimit = 99;
                {
                    // Trust an SSL server certificate only when its automatic validation passes.
                    ServicePointManager.ServerCertificateValidationCallback +=
                        delegate(object sender, X509Certificate cert,
                                  X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    { return sslPolicyErrors == SslPolicyErrors.None; };
                }

                // Lets ensure we only negiotiate TLS 1.x here
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // Lets set the global default policy to be the same as xsi:, and to trust only an SSL certificate that validates
                ServicePointManager.CertificatePolicy = new CertPolicy();

                writetrace("Entered GetVMdatastore");
                SIC.type = "ServiceInstance";
                SIC.Value = "ServiceInstance";

                VimService service;
                service = new VimService();
                service.Timeout = 60000000;
                service.Url = "https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk";
                service.CookieContainer = new System.Net.CookieContainer();

                ServiceContent _sic;
                try
                {
                    _sic = service.RetrieveServiceContent(SIC);

                }
                catch (System.Exception ex)
                {
                    error = ex.Message;
                    return;
                }
                version = _sic.about.version;
                // Only endpoints whose product name contains "vcenter", in any case, are accepted.
                // The check runs before login, so ESXi hosts are refused without sending
                // credentials.
                if (!_sic.about.name.ToLower().Contains("vcenter"))
                {
                    error = "Please enter vcenter Username/Password";
                    return;
                }

                try
                {
                    service.Login(_sic.sessionManager, username, password, null);
                }
                catch (System.Exception ex)
                {
                    error = ex.Message;
                    return;
                }

                ManagedObjectReference rootFolder = _sic.rootFolder;

                string[][] properties1 =
                {
                    new[] { "Datacenter", "name" },
                };
                ManagedObjectReference propertyCollector = _sic.propertyCollector;

                // buildFullTraversal supplies the selection specs that let the property collector
                // walk down from the starting object. With skip set to false, the starting object
                // itself can also be returned if its type matches.
                SelectionSpec[] selectionSpecs1 = buildFullTraversal();
                PropertySpec[] propertySpecs = BuildPropertySpecArray(properties1);

                PropertyFilterSpec propertyFilterSpec = new PropertyFilterSpec();
                propertyFilterSpec.propSet = propertySpecs;
                propertyFilterSpec.objectSet = new ObjectSpec[] { new ObjectSpec() };
                propertyFilterSpec.objectSet[0].obj = rootFolder;
                propertyFilterSpec.objectSet[0].skip = false;
                propertyFilterSpec.objectSet[0].selectSet = selectionSpecs1;

                PropertyFilterSpec[] PropertyFilterSpec1 = new PropertyFilterSpec[] { propertyFilterSpec };
                // Each ObjectContent here is expected to be a Datacenter carrying its name
                // property. A failure inside one datacenter is caught per iteration, so the other
                // datacenters are still processed.
                ObjectContent[] objcontroot = retrievePropertiesEx(ref service, propertyCollector, PropertyFilterSpec1);
                foreach (ObjectContent objectc in objcontroot)
                {
                    try
                    {
                        ManagedObjectReference mr = objectc.obj;
                        DynamicProperty[] dps = objectc.propSet;
                        string datacentername = "";
                        string hostname = "";
                        foreach (DynamicProperty dp in dps)
                        {
                            try
                            {
                                if (dp.name.Equals("name"))
                                {
                                    string value = (string)dp.val;
                                    datacentername = value;
                                    System.Console.WriteLine("VM name:" + value);
                                }
                            }
                            catch (Exception ex)
                            {
                                writetrace("Entered GetVMdatastore 1" + ex.ToString());
                            }
                        }
                        // The host query starts from the datacenter's own reference, so only hosts
                        // reachable from that datacenter are returned.
                        string[][] properties2 = { new[] { "HostSystem", "name" } };

                        selectionSpecs1 = buildFullTraversal();
                        propertySpecs = BuildPropertySpecArray(properties2);

                        PropertyFilterSpec propertyFilterSpec1 = new PropertyFilterSpec();
                        propertyFilterSpec1.propSet = propertySpecs;
                        propertyFilterSpec1.objectSet = new ObjectSpec[] { new ObjectSpec() };
                        propertyFilterSpec1.objectSet[0].obj = mr;
                        propertyFilterSpec1.objectSet[0].skip = false;
                        propertyFilterSpec1.objectSet[0].selectSet = selectionSpecs1;

                        PropertyFilterSpec[] fs;
                        fs = new PropertyFilterSpec[] { propertyFilterSpec1 };
                        // hostname is declared per datacenter and overwritten per host. A host
                        // result without a name property would reuse the previous host's name.
                        ObjectContent[] objcont = retrievePropertiesEx(ref service, propertyCollector, fs);
                        foreach (ObjectContent objectc1 in objcont)
                        {
                            try
                            {
                                ManagedObjectReference hostmr = objectc1.obj;
                                DynamicProperty[] hostdps = objectc1.propSet;
                                foreach (DynamicProperty hostdp in hostdps)
                                {
                                    if (hostdp.name.Equals("name"))
                                    {
                                        string value = (string)hostdp.val;
                                        hostname = value;
                                        System.Console.WriteLine("VM name:" + value);
                                    }
                                }
                                // The VM query starts from the host reference, so each VM is
                                // listed under the host that the traversal reaches it from.
                                string[][] properties3 = { new[] { "VirtualMachine", "name" } };

                                selectionSpecs1 = buildFullTraversal();
                                propertySpecs = BuildPropertySpecArray(properties3);

                                PropertyFilterSpec propertyFilterSpec2 = new PropertyFilterSpec();
                                propertyFilterSpec2.propSet = propertySpecs;
                                propertyFilterSpec2.objectSet = new ObjectSpec[] { new ObjectSpec() };
                                propertyFilterSpec2.objectSet[0].obj = hostmr;
                                propertyFilterSpec2.objectSet[0].skip = false;
                                propertyFilterSpec2.objectSet[0].selectSet = selectionSpecs1;

                                PropertyFilterSpec[] fs1;
                                fs1 = new PropertyFilterSpec[] { propertyFilterSpec2 };
                                ObjectContent[] objcontvm = retrievePropertiesEx(ref service, propertyCollector, fs1);
                                // The host name is passed as getvmfromdatacentre's dcip argument
                                // and becomes the second field of each entry.
                                getvmfromdatacentre(datacentername, hostname, ref service, ref _sic, objcontvm, ref virtualmachine);

                            }
                            catch(Exception ex)
                            {
                                writetrace("Error GetVMdatastore inside loop" + ex.ToString());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        writetrace("Error GetVMdatastore loop" + ex.ToString());
                    }
                }
                try
                {
                    service.Logout(_sic.sessionManager);
                }
                catch (Exception ex)
                {
                    writetrace("Error in Logout" + ex.ToString());
                }
            }
            catch (Exception ex)
            {
                writetrace("Error GetVMdatastore" + ex.ToString());
            }
        }

        /// <summary>
        /// An instance-level list of SCSI controller details, created empty with each Vmware
        /// object. It is public and shared with the other parts of this partial class.
        /// </summary>
        public List<ScsiControllerInfo> scsiControllers = new List<ScsiControllerInfo>();
    }

}
