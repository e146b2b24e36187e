using System;
using Mivotro.UPnP;

namespace Mivotro.UPnP.Example
{
    /// <summary>
    /// Hosts one device of the type given as the argument, looks for devices of that type, and
    /// removes the device when Enter is pressed.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string type = args.Length > 0 ? args[0] : "urn:schemas-upnp-org:device:MediaServer:1";

            DeviceHost host = new DeviceHost();
            Device device = new Device(type);
            host.Add(device);
            Console.WriteLine("BaseLocation: " + host.BaseLocation);

            foreach (string location in new Discovery(type).Locations) { Console.WriteLine("Found: " + location); }

            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            host.Remove(device);
            host.Dispose();
        }
    }
}
