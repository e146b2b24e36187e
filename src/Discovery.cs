/*
 * Searches the network for UPnP devices of one type through the Windows UPnP COM library and keeps
 * the URL of each device's description document. The search runs once, synchronously, inside the
 * constructor, so Locations is already filled when construction returns.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace Mivotro.UPnP
{
    public class Discovery
    {
        public string DeviceType { get; set; }
        public TimeSpan Timeout { get; set; }

        public IEnumerable<string> Locations { get { return _Locations; } }
        private List<string> _Locations { get; set; }

        public Discovery(string deviceType)
        {
            this.DeviceType = deviceType;
            this.Timeout = new TimeSpan(0, 0, 15);
            this._Locations = new List<string>();

            this.Discover();
        }

        private void Discover()
        {
            UPNPLib.UPnPDeviceFinderClass deviceFinder = new UPNPLib.UPnPDeviceFinderClass();

            // FindByType blocks until the search completes. Each device found is logged, and its
            // document URL is added to the list.
            foreach (UPNPLib.IUPnPDevice device in deviceFinder.FindByType(this.DeviceType, 0)) {
                Console.WriteLine(DateTime.Now.ToLongTimeString() + " D < " + this.DeviceType + ": " + device.FriendlyName + " [" + device.Description + "]");
                this._Locations.Add(((UPNPLib.IUPnPDeviceDocumentAccess)device).GetDocumentURL());
            }
        }
    }
}
