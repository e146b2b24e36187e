using System;
using UPNPLib;

namespace Mivotro.UPnP
{
    /// <summary>
    /// A hosted device: its type, a unique name, and a path relative to the host's BaseLocation.
    /// </summary>
    public class Device : IDisposable
    {
        public string ServiceType { get; set; }
        public string UniqueServiceName { get; set; }
        public string Location { get; set; }

        public Device(string serviceType)
        {
            // A fresh seed for each device, as a time seed repeats for devices built at nearly the
            // same time.
            Random random = new Random(Guid.NewGuid().GetHashCode());
            // The suffix is four hex digits from 0 to FFFE, so two devices can still get the same
            // name by chance.
            string name = "mivotro/dlna/" + random.Next(0xFFFF).ToString("X4");

            this.ServiceType = serviceType; //Example: "urn:schemas-upnp-org:device:MediaServer:2"
            this.UniqueServiceName = "urn:" + name;
            this.Location = name + "/";
        }
        ~Device() { Dispose(); }
        public void Dispose() { }
    }
}
