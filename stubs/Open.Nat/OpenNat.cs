// Stand-in for the Open.NAT library (UPnP port mapping on a router): no registry here serves it and
// no router is reachable, so discovery finds no device, as Open.NAT does when none answers. Sends nothing.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Open.Nat
{
    public enum PortMapper { Upnp }

    public enum Protocol { Tcp }

    public class NatDeviceNotFoundException : Exception
    {
        public NatDeviceNotFoundException() : base("No se encontró ningún dispositivo NAT (UPnP).") { }
    }

    public class Mapping
    {
        public Mapping(Protocol protocol, int privatePort, int publicPort, string description) { }
    }

    public abstract class NatDevice
    {
        public abstract Task<IPAddress> GetExternalIPAsync();
        public abstract Task CreatePortMapAsync(Mapping mapping);
    }

    public class NatDiscoverer
    {
        public Task<NatDevice> DiscoverDeviceAsync(PortMapper portMapper, CancellationTokenSource cancellationTokenSource)
        {
            return Task.FromException<NatDevice>(new NatDeviceNotFoundException());
        }
    }
}
