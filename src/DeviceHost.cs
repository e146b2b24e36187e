/*
 * Announces a set of UPnP devices over SSDP and answers network searches for them. The constructor
 * opens a UDP listener on the SSDP port in its multicast group, a TCP listener on a system-chosen
 * port whose address forms BaseLocation, and a thread that re-announces every device. Each of
 * these runs on its own thread. They share the device list with Add, Remove and Dispose, and every
 * one of them takes the list's lock before walking or changing it. Dispose closes both sockets,
 * which ends their loops, stops the advertiser and sends a byebye for each remaining device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Net;
using System.Threading;

namespace Mivotro.UPnP
{
    public class DeviceHost : IDisposable
    {
        public IEnumerable<Device> Devices { get { return _Devices; } }
        /// <summary>
        /// The lock for this list is the list itself, because the listener, advertiser, Add, Remove
        /// and Dispose run on different threads.
        /// </summary>
        private List<Device> _Devices;

        public string BaseLocation { get; private set; }


        private UdpClient _Listener { get; set; }
        private Thread _ListenerThread { get; set; }

        private Socket _Server { get; set; }
        private Thread _ServerThread { get; set; }

        private Thread _AdvertisingThread { get; set; }


        public DeviceHost()
        {
            _Devices = new List<Device>();

            // Binds UDP port 1900 and joins the SSDP multicast group, so M-SEARCH and NOTIFY
            // datagrams from other hosts reach ListenerThread.
            _Listener = new UdpClient(1900);
            _Listener.JoinMulticastGroup(new IPAddress(new byte[] { 239, 255, 255, 250 }));
            _ListenerThread = new Thread(ListenerThread);
            _ListenerThread.Start();
            
            _Server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Port 0 lets the system pick a free port, which is read back from LocalEndPoint when
            // BaseLocation is built.
            _Server.Bind(new IPEndPoint(IPAddress.Any, 0));
            _Server.Listen(10);
            _ServerThread = new Thread(ServerThread);
            _ServerThread.Start();

            _AdvertisingThread = new Thread(AdvertisingThread);
            _AdvertisingThread.Start();

            // First throws InvalidOperationException if the host name resolves to no IPv4 address.
            BaseLocation = "http://" + Dns.GetHostAddresses(Dns.GetHostName()).First(i => i.AddressFamily == AddressFamily.InterNetwork).ToString()
                + ":" + (_Server.LocalEndPoint as IPEndPoint).Port + "/upnphost/";
        }

        ~DeviceHost()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            // Each thread field is nulled, so a later call such as the finalizer skips these
            // steps. Closing a socket makes its blocked Receive or Accept throw, which ends that
            // loop.
            if (_ListenerThread != null) { _Listener.Close(); _ListenerThread = null; }
            if (_ServerThread != null) { _Server.Close(); _ServerThread = null; }
            if (_AdvertisingThread != null)
            {
                // Abort stops the advertiser even while it sleeps through its 900-second interval.
                _AdvertisingThread.Abort();
                _AdvertisingThread = null;
            }

            lock (_Devices)
            {
                // Each remaining device is announced as ssdp:byebye before it is disposed. The
                // list is then emptied, so a later call has nothing to send.
                foreach (Device device in this.Devices) { this.Advertise(DeviceAdvertType.Byebye, device); device.Dispose(); }
                _Devices.Clear();
            }
        }

        private void ListenerThread()
        {
            try
            {
                while (true)
                {
                    IPEndPoint endpoint = null;
                    // Blocks until a datagram arrives and fills endpoint with the sender's
                    // address, which is where any search reply goes.
                    byte[] recv = _Listener.Receive(ref endpoint);
                    HttpRequest request;
                    // A datagram that fails to parse is skipped. IndexOutOfRange comes from a
                    // request line without a space or a header without a colon, Format and
                    // Overflow from the version number, and Argument from a repeated header name.
                    try { request = new HttpRequest(Encoding.ASCII.GetString(recv, 0, recv.Length)); }
                    catch (IndexOutOfRangeException) { continue; }
                    catch (FormatException) { continue; }
                    catch (OverflowException) { continue; }
                    catch (ArgumentException) { continue; }
                    
                    // HttpRequest upper-cases Command, so these checks match any case the sender
                    // used.
                    if (request.Command == "M-SEARCH")
                    {
                        string man = HeaderValue(request, "MAN");
                        string st = HeaderValue(request, "ST");
                        Console.WriteLine(DateTime.Now.ToLongTimeString() + " DH< Search of " + man + " from " + endpoint.ToString() + " for " + st + ".");
                        // Only ssdp:discover searches get an answer, and only for devices whose
                        // ServiceType equals ST ignoring case. A missing MAN reads as empty, so no
                        // reply is sent.
                        if (man.ToUpperInvariant() == "SSDP:DISCOVER") {
                            lock (_Devices) {
                                foreach (Device device in this.Devices) {
                                    if (device.ServiceType.ToUpperInvariant() == st.ToUpperInvariant()) { this.ReplyTo(device, endpoint); }
                                }
                            }
                        }
                    }
                    else if (request.Command == "NOTIFY")
                    {
                        Console.WriteLine(DateTime.Now.ToLongTimeString() + " DH< Notify of " + HeaderValue(request, "NTS") + " from " + endpoint.ToString() + " for " + HeaderValue(request, "NT") + " " + HeaderValue(request, "USN") + " at <" + HeaderValue(request, "LOCATION") + ">.");
                    }
                    else
                    {
                        Console.WriteLine();
                        Console.WriteLine(DateTime.Now.ToLongTimeString() + " DH< " + request.Command + " from " + endpoint.ToString() + ".");
                        foreach (var header in request.Headers) { Console.WriteLine(DateTime.Now.ToLongTimeString() + " DH< " + header.Key + ": " + header.Value); }
                        Console.WriteLine();
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private static string HeaderValue(HttpRequest request, string name)
        {
            string value;
            // Stored keys are upper-cased, so name must be given in upper case. A missing header
            // reads as an empty string instead of null, which keeps the log lines and comparisons
            // from throwing.
            return request.Headers.TryGetValue(name, out value) ? value : string.Empty;
        }

        private void ReplyTo(Device device, IPEndPoint endpoint)
        {
            // A new UDP socket is used for each reply, sent unicast to the searcher. It carries
            // the device's type, name and full Location, with a lifetime of 1800 seconds.
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.SendTimeout = 15 * 1000;

                byte[] send = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n" +
                    "ST: " + device.ServiceType + "\r\n" +
                    "USN: " + device.UniqueServiceName + "\r\n" +
                    "Location: " + this.BaseLocation + device.Location + "\r\n" +
                    "Cache-Control: max-age=1800" + "\r\n\r\n"
                );

                Console.WriteLine(DateTime.Now.ToLongTimeString() + " DH> Reply to " + endpoint + " for " + device.ServiceType + " " + device.UniqueServiceName
                    + " at <" + this.BaseLocation + device.Location + ">.");
                socket.SendTo(send, endpoint);
            }
        }

        private void ServerThread()
        {
            // Each accepted connection gets its own new thread. When Dispose closes _Server,
            // Accept throws and the loop ends.
            try { while (true) { new Thread(c => ServerClientThread(c as Socket)).Start(_Server.Accept()); } }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void ServerClientThread(Socket client)
        {
            Console.WriteLine(DateTime.Now.ToLongTimeString() + " D < Connection from " + client.RemoteEndPoint.ToString());

            // The connection is logged and shut down without being served. The thread then spins
            // until Connected reports false, and only after that closes the socket.
            client.Disconnect(false);
            do { } while (client.Connected);
            client.Close();
        }

        private void AdvertisingThread()
        {
            while (true)
            {
                lock (_Devices) { foreach (Device device in _Devices) { Advertise(DeviceAdvertType.Alive, device); } }

                // The 900-second wait is half of the max-age=1800 sent in each advert, so devices
                // are re-announced before that lifetime runs out.
                Thread.Sleep(900 * 1000);
            }
        }

        private void Advertise(DeviceAdvertType advertType, Device device)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // Adverts go to the limited broadcast address on port 1900, which needs the
                // Broadcast option. The HOST header still names the multicast group.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                socket.SendTimeout = 15 * 1000;

                byte[] send = Encoding.ASCII.GetBytes("NOTIFY * HTTP/1.1\r\n" +
                    "HOST: 239.255.255.250:1900\r\n" +
                    "NT: " + device.ServiceType + "\r\n" +
                    "NTS: ssdp:" + advertType.ToString().ToLower() + "\r\n" +
                    "USN: " + device.UniqueServiceName + "\r\n" +
                    "Location: " + this.BaseLocation + device.Location + "\r\n" +
                    "Cache-Control: max-age=1800" + "\r\n\r\n"
                );

                IPEndPoint endpoint = new IPEndPoint(IPAddress.Broadcast, 1900);
                Console.WriteLine(DateTime.Now.ToLongTimeString() + " DH> Advert of ssdp:" + advertType.ToString().ToLower() + " for " + device.ServiceType + " " + device.UniqueServiceName
                    + " at <" + this.BaseLocation + device.Location + ">.");
                socket.SendTo(send, endpoint);
            }
        }

        public void Add(Device device)
        {
            lock (_Devices)
            {
                // Device does not override equality, so Contains looks for this same instance.
                // Adding it a second time throws before any advert is sent.
                if (_Devices.Contains(device)) { throw new ArgumentException("Device is already in this DeviceHost.", "device"); }
                _Devices.Add(device);
            }
            // The device is announced once right away rather than waiting up to 900 seconds for
            // the advertising thread. This send happens outside the lock.
            this.Advertise(DeviceAdvertType.Alive, device);
        }

        public void Remove(Device device)
        {
            lock (_Devices)
            {
                if (!_Devices.Contains(device)) { throw new ArgumentException("Device is not in this DeviceHost.", "device"); }
                // The byebye goes out under the lock while the device is still listed, and only
                // then is the device removed.
                this.Advertise(DeviceAdvertType.Byebye, device);
                _Devices.Remove(device);
            }
        }
    }
}
