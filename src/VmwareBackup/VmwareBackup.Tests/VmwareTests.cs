using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using Vim25Api;
using Xunit;

namespace VmwareBackup.Tests
{
    public class VmwareTests
    {
        private const string Esxi = "VMware ESXi", VCenter = "VMware vCenter Server";
        /// <summary>
        /// Each Server call overwrites these, so they point into the server built most recently;
        /// the listing test uses datacenter before it builds its second server.
        /// </summary>
        private ManagedObjectReference datacenter, vm1, vm2;

        // A stand-in server on 127.0.0.1:port: datacenter "DC1", host "esx1" with vm1 (two disks) and vm2 (one).
        private VimServer Server(string product, string port)
        {
            // The two products report different versions, 8.0.2 and 8.0.3, so the version
            // assertions show which server answered.
            VimServer server = new VimServer(product, product == Esxi ? "8.0.2" : "8.0.3", "root", "secret");
            datacenter = server.AddDatacenter("DC1");
            ManagedObjectReference host = server.AddHost(datacenter, "esx1");
            ManagedObjectReference datastore = server.AddDatastore(datacenter, "ds1");
            // The disk summaries are stored as text, and they reappear verbatim at the end of the
            // VM's listing row.
            vm1 = server.AddVirtualMachine(host, "vm1", "[ds1] vm1/vm1.vmx", VirtualMachinePowerState.poweredOn,
                VimServer.Disk(datastore, "[ds1] vm1/vm1.vmdk", "41,943,040 KB"), VimServer.Disk(datastore, "[ds1] vm1/vm1_1.vmdk", "2,097,152 KB"));
            vm2 = server.AddVirtualMachine(host, "vm2", "[ds1] vm2/vm2.vmx", VirtualMachinePowerState.poweredOff,
                VimServer.Disk(datastore, "[ds1] vm2/vm2.vmdk", "16,777,216 KB"));
            // A port with no entry here gives the error "Unable to connect to the remote server".
            VimService.Servers["https://127.0.0.1:" + port + "/sdk"] = server;
            return server;
        }

        [Fact]
        public void GetVMwaremachines_lists_an_esxi_hosts_vms_and_refuses_the_rest()
        {
            Server(Esxi, "1001");
            Server(VCenter, "1002");
            List<string> machines = new List<string>();
            string error = null, version = null;
            // On an ESXi host the datacenter and host fields are empty, so each row starts with
            // two separators.
            new Vmware().GetVMwaremachines("127.0.0.1", "root", "secret", "1001", ref machines, ref error, ref version);
            Assert.Equal(new[]
            {
                "\u0006\u0006vm1\u0006[ds1] vm1/vm1.vmx\u0006\u0008\u000641,943,040 KB\u00062,097,152 KB",
                "\u0006\u0006vm2\u0006[ds1] vm2/vm2.vmx\u0006\u0008\u000616,777,216 KB",
            }, machines);
            Assert.Equal("8.0.2", version);
            Assert.Null(error);

            // The list is cleared so that the final Assert.Empty shows none of the three failing
            // calls below adds a row.
            machines.Clear();
            // Each failing call overwrites error with its own message: first a bad password, then
            // a port with no server, then a vCenter where an ESXi host is required.
            new Vmware().GetVMwaremachines("127.0.0.1", "root", "wrong", "1001", ref machines, ref error, ref version);
            Assert.Equal("Cannot complete login due to an incorrect user name or password.", error);
            new Vmware().GetVMwaremachines("127.0.0.1", "root", "secret", "1009", ref machines, ref error, ref version);
            Assert.Equal("Unable to connect to the remote server", error);
            new Vmware().GetVMwaremachines("127.0.0.1", "root", "secret", "1002", ref machines, ref error, ref version);
            Assert.Equal("Please enter ESXi Username/Password", error);
            Assert.Empty(machines);
        }

        [Fact]
        public void GetVMdatastore_lists_a_vcenters_vms_by_datacenter_and_host()
        {
            VimServer server = Server(VCenter, "1011");
            // With a page size of one, every retrieval returns one object at a time, so the full
            // list below appears only if continuation tokens are followed to the end.
            server.PageSize = 1;
            // esx2 has no VMs, yet its row still appears below, with the marker text in the name,
            // path and disk fields.
            server.AddHost(datacenter, "esx2");
            server.AddVirtualMachine(server.AddHost(server.AddDatacenter("DC2"), "esx3"), "vm3", "[ds2] vm3/vm3.vmx", VirtualMachinePowerState.poweredOn);
            // This datacenter's name contains a slash, and its vm4 is absent from the expected
            // list.
            server.AddVirtualMachine(server.AddHost(server.AddDatacenter("DC/4"), "esx4"), "vm4", "[ds4] vm4/vm4.vmx", VirtualMachinePowerState.poweredOn);
            Server(Esxi, "1012");
            List<string> machines = new List<string>();
            string error = null, version = null;
            new Vmware().GetVMdatastore("127.0.0.1", "root", "secret", "1011", ref machines, ref error, ref version);
            Assert.Equal(new[]
            {
                "DC1\u0006esx1\u0006vm1\u0006[ds1] vm1/vm1.vmx\u0006\u0008\u000641,943,040 KB\u00062,097,152 KB",
                "DC1\u0006esx1\u0006vm2\u0006[ds1] vm2/vm2.vmx\u0006\u0008\u000616,777,216 KB",
                "DC1\u0006esx2\u0006!!)*&%test!!)*&%\u0006!!)*&%test!!)*&%\u0006\u0008!!)*&%test!!)*&%",
                "DC2\u0006esx3\u0006vm3\u0006[ds2] vm3/vm3.vmx\u0006\u0008",
            }, machines);
            Assert.Null(error);
            Assert.Equal("8.0.3", version);
            Assert.Equal(0, server.Sessions);

            new Vmware().GetVMdatastore("127.0.0.1", "root", "secret", "1012", ref machines, ref error, ref version);
            // The listing refuses an ESXi host here, as GetVMwaremachines refuses a vCenter.
            Assert.Equal("Please enter vcenter Username/Password", error);
        }

        [Fact]
        public void GetVMwaremachines_forvmcreation_maps_names_to_ids_and_power_states()
        {
            Server(VCenter, "1021");
            Hashtable ids = new Hashtable(), states = new Hashtable();
            string error = null, version = null;
            new Vmware().GetVMwaremachines_forvmcreation("127.0.0.1", "root", "secret", "1021", ref ids, ref states, ref error, ref version);
            Assert.Equal(2, ids.Count);
            // ids maps each VM name to its managed object id, and states maps it to its power
            // state's enum name.
            Assert.Equal(vm1.Value, ids["vm1"]);
            Assert.Equal(vm2.Value, ids["vm2"]);
            Assert.Equal("poweredOn", states["vm1"]);
            Assert.Equal("poweredOff", states["vm2"]);

            new Vmware().GetVMwaremachines_forvmcreation("127.0.0.1", "root", "secret", "1029", ref ids, ref states, ref error, ref version);
            Assert.Equal("Unable to connect to the remote server", error);
        }

        [Fact]
        public void VMPowerState_powers_the_named_vm_off_and_on()
        {
            VimServer server = Server(Esxi, "1031");
            // With the optional flag left at its default, the named VM is powered off; passing
            // false powers it on again.
            new Vmware().VMPowerState("vm1", "127.0.0.1", "root", "secret", "1031");
            Assert.Equal(VirtualMachinePowerState.poweredOff, server.Objects[vm1.Value]["runtime.powerState"]);
            new Vmware().VMPowerState("vm1", "127.0.0.1", "root", "secret", "1031", false);
            Assert.Equal(VirtualMachinePowerState.poweredOn, server.Objects[vm1.Value]["runtime.powerState"]);
            // vm2 is left off, so only the VM with the given name is changed.
            Assert.Equal(VirtualMachinePowerState.poweredOff, server.Objects[vm2.Value]["runtime.powerState"]);
            // An unknown name neither throws nor changes vm1.
            new Vmware().VMPowerState("vm9", "127.0.0.1", "root", "secret", "1031");
            Assert.Equal(VirtualMachinePowerState.poweredOn, server.Objects[vm1.Value]["runtime.powerState"]);
        }

        [Fact]
        public void connect_gives_the_servers_name_and_version_or_the_error()
        {
            Server(Esxi, "1041");
            Server(VCenter, "1042");
            string success = "", error = null, version = null;
            new Vmware().connect("127.0.0.1", "root", "secret", "1041", ref success, ref error, ref version);
            Assert.Equal(new[] { Esxi, "8.0.2" }, new[] { success, version });
            // A certificate is trusted only when it validates, by the callback and by the policy that connect installs.
            Assert.True(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.None));
            Assert.False(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.False(ServicePointManager.CertificatePolicy.CheckValidationResult(null, null, null, unchecked((int)0x800B0109))); // an untrusted root
            new Vmware().connect("127.0.0.1", "root", "secret", "1042", ref success, ref error, ref version);
            // A vCenter is accepted here too.
            Assert.Equal(new[] { VCenter, "8.0.3", null }, new[] { success, version, error });

            // success is reset so that the assertion below shows a failed login leaves it
            // untouched.
            success = "";
            new Vmware().connect("127.0.0.1", "root", "wrong", "1042", ref success, ref error, ref version);
            Assert.Equal("Cannot complete login due to an incorrect user name or password.", error);
            Assert.Equal("", success);
        }

        /// <summary>
        /// Sizes are scaled to kilobytes at 1024 per unit step. 40 GB is 40 × 1,048,576 =
        /// 41,943,040; 2 TB is 2 × 1024³ = 2,147,483,648; 512 MB is 524,288; and 1.5 GB is
        /// 1,572,864. Commas group thousands. Text whose number or unit cannot be read gives 0.
        /// </summary>
        [Theory]
        [InlineData("41,943,040 KB", 41943040UL)]
        [InlineData("40 GB", 41943040UL)]
        [InlineData("2 TB", 2147483648UL)]
        [InlineData("512 MB", 524288UL)]
        [InlineData("1.5 GB", 1572864UL)]
        [InlineData("forty GB", 0UL)]
        [InlineData("unknown", 0UL)]
        public void GetSizeinKiloBytesWithCulture_reads_disk_sizes(string size, ulong kilobytes)
        {
            Assert.Equal(kilobytes, new Vmware().GetSizeinKiloBytesWithCulture(size));
        }
    }
}
