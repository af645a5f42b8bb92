// Stand-in for VMware's generated VimService proxy (namespace Vim25Api). Not VMware's code: instead of
// sending SOAP to https://host:port/sdk, it answers from the stand-in server registered under its Url.
using System.Collections.Concurrent;
using System.Net;
using System.Web.Services.Protocols;

namespace Vim25Api
{
    public class VimService
    {
        public static readonly ConcurrentDictionary<string, VimServer> Servers = new ConcurrentDictionary<string, VimServer>();

        public string Url;
        public int Timeout;
        public CookieContainer CookieContainer;
        private bool loggedIn;

        private VimServer Server()
        {
            VimServer server;
            if (Url == null || !Servers.TryGetValue(Url, out server))
            {
                throw new WebException("Unable to connect to the remote server");
            }
            return server;
        }

        private VimServer Session()
        {
            VimServer server = Server();
            if (!loggedIn)
            {
                throw new SoapException("The session is not authenticated.", SoapException.ClientFaultCode);
            }
            return server;
        }

        public ServiceContent RetrieveServiceContent(ManagedObjectReference _this)
        {
            return Server().Content;
        }

        public void Login(ManagedObjectReference _this, string userName, string password, string locale)
        {
            VimServer server = Server();
            if (userName != server.User || password != server.Password)
            {
                throw new SoapException("Cannot complete login due to an incorrect user name or password.", SoapException.ClientFaultCode);
            }
            loggedIn = true;
            server.Sessions++;
        }

        public void Logout(ManagedObjectReference _this)
        {
            Session().Sessions--;
            loggedIn = false;
        }

        public RetrieveResult RetrievePropertiesEx(ManagedObjectReference _this, PropertyFilterSpec[] specSet, RetrieveOptions options)
        {
            return Session().Retrieve(specSet);
        }

        public RetrieveResult ContinueRetrievePropertiesEx(ManagedObjectReference _this, string token)
        {
            return Session().Continue(token);
        }

        /// <summary>
        /// Returns nothing and changes the state at once, as does PowerOnVM_Task below; in the
        /// vSphere API these return a Task reference and the change happens as that task runs.
        /// </summary>
        public void PowerOffVM_Task(ManagedObjectReference _this)
        {
            Session().Objects[_this.Value]["runtime.powerState"] = VirtualMachinePowerState.poweredOff;
        }

        public void PowerOnVM_Task(ManagedObjectReference _this, ManagedObjectReference host)
        {
            Session().Objects[_this.Value]["runtime.powerState"] = VirtualMachinePowerState.poweredOn;
        }

        public DiskChangeInfo QueryChangedDiskAreas(ManagedObjectReference _this, ManagedObjectReference snapshot, int deviceKey, long startOffset, string changeId)
        {
            Session();
            // Always faults once a session exists, where a real server returns the disk's changed
            // areas.
            throw new SoapException("Changed blocks are not simulated by the stand-in.", SoapException.ServerFaultCode);
        }
    }
}
