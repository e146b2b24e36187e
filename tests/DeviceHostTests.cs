/*
 * These tests drive a DeviceHost over the network and read what it writes to the console. SSDP
 * datagrams go from a local UDP client to loopback port 1900, and TCP connections go to the host's
 * base location; a Log captures the console output. Each test opens the Log before the host, so
 * the host's first output is caught, and the using blocks dispose them in reverse order. Some
 * tests read the host's non-public thread properties by reflection to check whether those threads
 * still run or have ended.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Mivotro.UPnP.Tests
{
    public class DeviceHostTests
    {
        const string Type = "urn:schemas-upnp-org:device:MediaServer:1";

        /// <summary>
        /// Sends each string as its own ASCII datagram to loopback port 1900, where the host
        /// listens.
        /// </summary>
        private static void Send(UdpClient client, params string[] datagrams)
        {
            foreach (string datagram in datagrams)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(datagram);
                client.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 1900));
            }
        }

        /// <summary>
        /// With MX 1, the blank line after ST ends the headers, so this is a complete search with
        /// no body.
        /// </summary>
        private static string Search(string type)
        {
            return "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: " + type + "\r\n\r\n";
        }

        [Fact]
        public void AddAnnouncesTheDeviceOnce()
        {
            using (Log log = new Log())
            using (DeviceHost host = new DeviceHost())
            {
                Device device = new Device(Type);
                host.Add(device);

                // The USN must be "urn:mivotro/dlna/" plus four upper-case hex digits. The logged
                // location is the base location followed by the USN without its first four
                // characters: for "urn:mivotro/dlna/1A2B" that is "mivotro/dlna/1A2B", then "/".
                Assert.Matches("^urn:mivotro/dlna/[0-9A-F]{4}$", device.UniqueServiceName);
                // The announcement is logged as a received notify ("DH<"), which can come after
                // Add returns, so the test polls with WaitFor instead of reading the log once.
                log.WaitFor(@"DH< Notify of ssdp:alive from \S+ for " + Regex.Escape(Type + " " + device.UniqueServiceName + " at <" + host.BaseLocation
                    + device.UniqueServiceName.Substring(4) + "/>."));
                // Adding a device that is already hosted throws ArgumentException.
                Assert.Throws<ArgumentException>(() => host.Add(device));
            }
        }

        [Fact]
        public void OnlyASearchForTheTypeGetsAReply()
        {
            using (new Log())
            using (DeviceHost host = new DeviceHost())
            using (UdpClient searcher = new UdpClient(0))
            {
                Device device = new Device(Type);
                host.Add(device);

                // The listener skips the datagram that does not parse and answers no other type, so
                // the one reply is for the last search.
                Send(searcher, "garbage", Search("urn:schemas-upnp-org:device:Printer:1"), Search(Type.ToUpperInvariant()));
                // The timeout makes a missing reply fail the test instead of blocking it.
                searcher.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                string reply = Encoding.ASCII.GetString(searcher.Receive(ref from));

                Assert.StartsWith("HTTP/1.1 200 OK\r\n", reply);
                // Only the headers of the parsed reply are checked.
                HttpRequest parsed = new HttpRequest(reply);
                // The search asked for the type in upper case, yet ST carries the device's own
                // spelling, so the match is case-insensitive.
                Assert.Equal(Type, parsed.Headers["ST"]);
                Assert.Equal(device.UniqueServiceName, parsed.Headers["USN"]);
                // LOCATION is the base location with the device's location appended.
                Assert.Equal(host.BaseLocation + device.Location, parsed.Headers["LOCATION"]);
                Assert.Equal("max-age=1800", parsed.Headers["CACHE-CONTROL"]);
                // A second receive must time out, which proves that the garbage and the Printer
                // search got no reply.
                searcher.Client.ReceiveTimeout = 1000;
                Assert.Throws<SocketException>(() => searcher.Receive(ref from));
            }
        }

        [Fact]
        public void SearchesWhileDevicesComeAndGoLeaveTheListenerRunning()
        {
            using (new Log())
            using (DeviceHost host = new DeviceHost())
            using (UdpClient searcher = new UdpClient(0))
            {
                // Taken before the loop so that afterwards the test can check that this thread is
                // still alive.
                Thread listener = (Thread)typeof(DeviceHost).GetProperty("_ListenerThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host);
                for (int i = 0; i < 20; i++) { host.Add(new Device(Type)); }
                // The listener walks the device list for every search while Add and Remove change it.
                for (int i = 0; i < 300; i++)
                {
                    Send(searcher, Search(Type));
                    Device device = new Device(Type);
                    host.Add(device);
                    host.Remove(device);
                }

                // Join returning false within a second means the listener still runs. If a search
                // during the churn had ended the thread, Join would return true.
                Assert.False(listener.Join(1000));
            }
        }

        [Fact]
        public void OtherTrafficIsLogged()
        {
            using (Log log = new Log())
            using (new DeviceHost())
            using (UdpClient other = new UdpClient(0))
            {
                // Neither message is aimed at the host's devices: a notify from another device and
                // a SUBSCRIBE. Both must still be logged.
                Send(other, "NOTIFY * HTTP/1.1\r\nNT: urn:test:device:Light:1\r\nNTS: ssdp:alive\r\nUSN: uuid:light\r\nLOCATION: http://127.0.0.1:1/light.xml\r\n\r\n",
                    "SUBSCRIBE /light HTTP/1.1\r\nCallback: <http://127.0.0.1:1/>\r\n\r\n");

                log.WaitFor(@"DH< Notify of ssdp:alive from \S+ for urn:test:device:Light:1 uuid:light at <http://127\.0\.0\.1:1/light\.xml>\.");
                log.WaitFor(@"DH< SUBSCRIBE from \S+\.");
                // The Callback header is logged under its upper-cased name.
                log.WaitFor(@"DH< CALLBACK: <http://127\.0\.0\.1:1/>");
            }
        }

        [Fact]
        public void AConnectionIsLoggedAndClosed()
        {
            using (Log log = new Log())
            using (DeviceHost host = new DeviceHost())
            using (TcpClient client = new TcpClient())
            {
                Uri baseLocation = new Uri(host.BaseLocation);
                client.Connect(baseLocation.Host, baseLocation.Port);

                // The host logs the peer of the connection, which is the client's local end point.
                log.WaitFor("D < Connection from " + Regex.Escape(client.Client.LocalEndPoint.ToString()));
                client.Client.ReceiveTimeout = 5000;
                // A read returning 0 means the host closed the connection. The timeout turns a
                // connection left open into an exception instead of a hang.
                Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
            }
        }

        [Fact]
        public void RemoveSaysByebye()
        {
            using (Log log = new Log())
            using (DeviceHost host = new DeviceHost())
            {
                Device device = new Device(Type);
                host.Add(device);
                host.Remove(device);

                // Remove sends a byebye for the device's type and USN and empties Devices; a
                // second Remove throws.
                log.WaitFor(@"DH< Notify of ssdp:byebye from \S+ for " + Regex.Escape(Type + " " + device.UniqueServiceName));
                Assert.Empty(host.Devices);
                Assert.Throws<ArgumentException>(() => host.Remove(device));
            }
        }

        [Fact]
        public void DisposeSaysByebyeAndEndsEverything()
        {
            using (Log log = new Log())
            {
                DeviceHost host = new DeviceHost();
                Device device = new Device(Type);
                host.Add(device);
                Uri baseLocation = new Uri(host.BaseLocation);
                // All three threads are fetched before Dispose so that their end can be checked
                // afterwards.
                Thread[] threads = new[] { "_ListenerThread", "_ServerThread", "_AdvertisingThread" }
                    .Select(name => (Thread)typeof(DeviceHost).GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host)).ToArray();

                host.Dispose();

                // Contains is enough here, without WaitFor, because the outgoing byebye ("DH>")
                // must already be written when Dispose returns.
                Assert.Contains("DH> Advert of ssdp:byebye for " + Type + " " + device.UniqueServiceName, log.Text);
                Assert.Empty(host.Devices);
                // Each of the three threads must finish within five seconds.
                Assert.All(threads, thread => Assert.True(thread.Join(5000)));
                // The constructor binds port 1900 and throws if it cannot, so it succeeding shows
                // the host let go of the port.
                using (new UdpClient(1900)) { }
                // The host's TCP listener is closed, so connecting to the old base location must
                // fail.
                Assert.Throws<SocketException>(() => new TcpClient().Connect(baseLocation.Host, baseLocation.Port));
            }
        }
    }
}
