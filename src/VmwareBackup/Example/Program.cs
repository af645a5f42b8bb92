/*
 * Builds two in-memory VimServer instances, a vCenter with web01 and db01 and an ESXi host with
 * app01, and registers them in VimService.Servers under sdk URLs on ports 443 and 8443. It then
 * drives Vmware against them, choosing the server by the port and credentials passed to each call.
 * The servers must be registered before any Vmware call runs. Power states are printed before and
 * after VMPowerState on web01 so the change can be compared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Vim25Api;
using VmwareBackup;

namespace Example
{
    // Calls Vmware as a backup product would, against stand-in servers (stubs/Vim25Api) on 127.0.0.1.
    public static class Program
    {
        public static void Main()
        {
            // These user and password values are the ones passed to every Vmware call on port 443.
            VimServer vcenter = new VimServer("VMware vCenter Server", "8.0.3", "administrator", "secret");
            ManagedObjectReference datacenter = vcenter.AddDatacenter("Datacenter1");
            ManagedObjectReference host = vcenter.AddHost(datacenter, "esx1.local");
            ManagedObjectReference datastore = vcenter.AddDatastore(datacenter, "datastore1");
            // Disk sizes are formatted strings with thousands separators and a KB suffix, and
            // web01 gets two disks.
            vcenter.AddVirtualMachine(host, "web01", "[datastore1] web01/web01.vmx", VirtualMachinePowerState.poweredOn,
                VimServer.Disk(datastore, "[datastore1] web01/web01.vmdk", "41,943,040 KB"), VimServer.Disk(datastore, "[datastore1] web01/web01_1.vmdk", "10,485,760 KB"));
            vcenter.AddVirtualMachine(host, "db01", "[datastore1] db01/db01.vmx", VirtualMachinePowerState.poweredOff,
                VimServer.Disk(datastore, "[datastore1] db01/db01.vmdk", "83,886,080 KB"));
            VimService.Servers["https://127.0.0.1:443/sdk"] = vcenter;

            VimServer esxi = new VimServer("VMware ESXi", "8.0.2", "root", "secret");
            ManagedObjectReference esxiDatacenter = esxi.AddDatacenter("ha-datacenter");
            ManagedObjectReference esxiDatastore = esxi.AddDatastore(esxiDatacenter, "datastore1");
            esxi.AddVirtualMachine(esxi.AddHost(esxiDatacenter, "localhost"), "app01", "[datastore1] app01/app01.vmx", VirtualMachinePowerState.poweredOn,
                VimServer.Disk(esxiDatastore, "[datastore1] app01/app01.vmdk", "20,971,520 KB"));
            // This server is reached only through GetVMwaremachines on port 8443, using the root
            // credentials.
            VimService.Servers["https://127.0.0.1:8443/sdk"] = esxi;

            Vmware vmware = new Vmware();
            string success = "", error = "", version = "";
            vmware.connect("127.0.0.1", "administrator", "secret", "443", ref success, ref error, ref version);
            // The error text is appended after the version, so whichever one was filled in is
            // shown.
            Console.WriteLine("connect: " + success + " " + version + error);

            List<string> machines = new List<string>();
            vmware.GetVMwaremachines("127.0.0.1", "root", "secret", "8443", ref machines, ref error, ref version);
            Print("GetVMwaremachines", machines);

            // The same list is reused, so clearing it keeps the VM records out of the datastore
            // output.
            machines.Clear();
            vmware.GetVMdatastore("127.0.0.1", "administrator", "secret", "443", ref machines, ref error, ref version);
            Print("GetVMdatastore", machines);

            PrintPowerStates(vmware);
            vmware.VMPowerState("web01", "127.0.0.1", "administrator", "secret", "443");
            // This line prints a fixed message and does not read back the state, which only the
            // next PrintPowerStates shows.
            Console.WriteLine("VMPowerState: web01 powered off");
            PrintPowerStates(vmware);
        }

        private static void Print(string call, List<string> records)
        {
            Console.WriteLine(call + ":");
            foreach (string record in records)
            {
                Console.WriteLine("  " + record.Replace("\u0006", " | ").Replace("\u0008", ""));
            }
        }

        private static void PrintPowerStates(Vmware vmware)
        {
            Hashtable ids = new Hashtable(), states = new Hashtable();
            string error = "", version = "";
            vmware.GetVMwaremachines_forvmcreation("127.0.0.1", "administrator", "secret", "443", ref ids, ref states, ref error, ref version);
            Console.WriteLine("GetVMwaremachines_forvmcreation:");
            // Hashtable enumeration order is unspecified, so VMs can print in any order.
            foreach (DictionaryEntry vm in ids)
            {
                // The states table is read with the same key as ids, so a VM missing from states
                // prints an empty state.
                Console.WriteLine("  " + vm.Key + " (" + vm.Value + "): " + states[vm.Key]);
            }
        }
    }
}
