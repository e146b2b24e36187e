/*
 * A small device of the test's own runs on this machine: it answers an SSDP search on UDP 1900 and
 * serves its description over HTTP. The test then checks that Discovery returns exactly that
 * description's location and logs the device's name and model description. The device answers one
 * search and serves one request, each on its own task, and both run while the Discovery
 * constructor works.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Mivotro.UPnP.Tests
{
    public class DiscoveryTests
    {
        const string Type = "urn:test:device:Light:1";

        [Fact]
        public void FindsADeviceOfTheType()
        {
            // Binding to port 0 picks a free port. The listener is stopped again so that the
            // HttpListener can use that port for the location.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string location = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/light/description.xml";
            free.Stop();

            // A small device of the test's own: it answers the search for its type and serves its
            // description at the location it gives.
            using (Log log = new Log())
            using (UdpClient ssdp = new UdpClient())
            using (HttpListener http = new HttpListener())
            {
                // ReuseAddress must be set before Bind so that the socket can share port 1900 with
                // any other listener on the machine.
                ssdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                ssdp.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
                // Joining the group lets an M-SEARCH sent to the multicast address reach this
                // socket.
                ssdp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
                http.Prefixes.Add(location.Substring(0, location.LastIndexOf('/') + 1));
                http.Start();
                Task.Run(() =>
                {
                    IPEndPoint from = null;
                    // Only the first datagram is read. If it is not a search for Type, no reply is
                    // sent and the test fails.
                    HttpRequest search = new HttpRequest(Encoding.ASCII.GetString(ssdp.Receive(ref from)));
                    if (search.Headers["ST"] != Type) { return; }
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nST: " + Type + "\r\nUSN: uuid:light::" + Type + "\r\nLOCATION: " + location + "\r\n\r\n");
                    ssdp.Send(reply, reply.Length, from);
                });
                Task.Run(() =>
                {
                    // Serves a single request: the description with a device whose deviceType is
                    // Type.
                    HttpListenerContext context = http.GetContext();
                    byte[] description = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>"
                        + "<deviceType>" + Type + "</deviceType><friendlyName>Test Light</friendlyName><modelDescription>A light of the test's own</modelDescription>"
                        + "</device></root>");
                    context.Response.OutputStream.Write(description, 0, description.Length);
                    context.Response.Close();
                });

                // Locations and the log are checked right after the constructor, so the search and
                // the description fetch have to be finished when it returns.
                Discovery discovery = new Discovery(Type);

                Assert.Equal(new[] { location }, discovery.Locations);
                // The log line has the form " D < type: friendlyName [modelDescription]".
                Assert.Contains(" D < " + Type + ": Test Light [A light of the test's own]", log.Text);
            }
        }
    }
}
