// A working stand-in for the Windows UPnP finder (the COM "UPnP 1.0 Type Library", UPNPLib), which
// has no Linux build. It holds only the members that src/ calls, and does the real work: an SSDP
// M-SEARCH for the type, then the description XML at the LOCATION of each device that answers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace UPNPLib
{
    public interface IUPnPDevice
    {
        string FriendlyName { get; }
        string Description { get; }
    }

    public interface IUPnPDeviceDocumentAccess
    {
        string GetDocumentURL();
    }

    class UPnPDevice : IUPnPDevice, IUPnPDeviceDocumentAccess
    {
        public string FriendlyName { get; set; }
        public string Description { get; set; }
        public string DocumentURL { get; set; }

        public string GetDocumentURL() { return this.DocumentURL; }
    }

    public class UPnPDeviceFinderClass
    {
        /// <summary>
        /// Searches for MX seconds, then reads each answering device's description; a device whose
        /// description cannot be fetched or read is left out. The flags are not used.
        /// </summary>
        public IEnumerable<IUPnPDevice> FindByType(string typeUri, int flags)
        {
            const int mx = 3;
            // USN to LOCATION, first answer wins.
            Dictionary<string, string> locations = new Dictionary<string, string>();

            using (UdpClient client = new UdpClient(0))
            {
                byte[] send = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\n" +
                    "HOST: 239.255.255.250:1900\r\n" +
                    "MAN: \"ssdp:discover\"\r\n" +
                    "MX: " + mx + "\r\n" +
                    "ST: " + typeUri + "\r\n\r\n"
                );
                client.Send(send, send.Length, new IPEndPoint(new IPAddress(new byte[] { 239, 255, 255, 250 }), 1900));

                DateTime end = DateTime.Now.AddSeconds(mx);
                while (DateTime.Now < end)
                {
                    client.Client.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds);
                    IPEndPoint endpoint = null;
                    byte[] recv;
                    try { recv = client.Receive(ref endpoint); }
                    catch (SocketException) { break; }

                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    foreach (string line in Encoding.ASCII.GetString(recv).Replace("\r\n", "\n").Split('\n').Skip(1))
                    {
                        string[] header = line.Split(new char[] { ':' }, 2);
                        if (header.Length == 2) { headers[header[0].Trim().ToUpperInvariant()] = header[1].Trim(); }
                    }

                    string st, usn, location;
                    if (headers.TryGetValue("ST", out st) && string.Equals(st, typeUri, StringComparison.OrdinalIgnoreCase)
                        && headers.TryGetValue("USN", out usn) && headers.TryGetValue("LOCATION", out location)
                        && !locations.ContainsKey(usn))
                    {
                        locations.Add(usn, location);
                    }
                }
            }

            List<IUPnPDevice> devices = new List<IUPnPDevice>();
            foreach (string location in locations.Values)
            {
                try
                {
                    using (WebClient web = new WebClient() { Proxy = null })
                    {
                        XElement device = XDocument.Parse(web.DownloadString(location)).Descendants()
                            .FirstOrDefault(e => e.Name.LocalName == "device" && string.Equals(Child(e, "deviceType"), typeUri, StringComparison.OrdinalIgnoreCase));
                        if (device != null)
                        {
                            devices.Add(new UPnPDevice() { FriendlyName = Child(device, "friendlyName"), Description = Child(device, "modelDescription"), DocumentURL = location });
                        }
                    }
                }
                catch (WebException) { }
                catch (XmlException) { }
                catch (UriFormatException) { }
            }
            return devices;
        }

        private static string Child(XElement element, string name)
        {
            return (string)element.Elements().FirstOrDefault(e => e.Name.LocalName == name);
        }
    }
}
