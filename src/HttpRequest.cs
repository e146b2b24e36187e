/*
 * Holds an HTTP-style request line, headers and body, as carried in SSDP datagrams, and can write
 * it back out as text. One constructor takes the parts directly; the other parses raw text and
 * upper-cases the command and header names. ToString writes header values in quotes, and the
 * parser strips those quotes again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Mivotro.UPnP
{
    public class HttpRequest
    {
        public string Command { get; private set; }
        public string Uri { get; private set; }
        public double Version { get; private set; }
        public IDictionary<string, string> Headers
        {
            // Each read returns a fresh copy, so callers cannot change the stored headers.
            get { return new Dictionary<string, string>(_Headers); }
        }
        private IDictionary<string, string> _Headers { get; set; }
        public string Body { get; private set; }

        public HttpRequest(string command, string uri, double version, IDictionary<string, string> headers, string body)
        {
            this.Command = command.ToUpperInvariant();
            this.Uri = uri;
            this.Version = version;
            // The keys are copied as given, not upper-cased as in the parsing constructor.
            this._Headers = new Dictionary<string, string>(headers);
            this.Body = body;
        }

        public HttpRequest(string request)
        {
            // Line endings become bare "\n"; the first blank line ends the head, and everything
            // after it is the body. Without a blank line all of it is the head and the body is empty.
            string content = request.Replace("\r\n", "\n");
            
            string head = content;
            if (content.Contains("\n\n"))
            {
                head = content.Substring(0, content.IndexOf("\n\n"));
                content = content.Substring(content.IndexOf("\n\n") + 2);
            }
            else { content = string.Empty; }

            string[] lines = head.Split('\n');

            // The request line splits on single spaces, so "M-SEARCH * HTTP/1.1" yields the
            // command, the URI "*" and the version text. A line with fewer than two parts throws
            // IndexOutOfRangeException.
            string[] requestInfo = lines[0].Split(' ');
            lines = lines.Skip(1).ToArray();

            this.Command = requestInfo[0].ToUpperInvariant();
            this.Uri = requestInfo[1];
            // "HTTP/1.1" parses to 1.1. A missing or non-HTTP third part gives 0.9.
            this.Version = requestInfo.Length > 2 && requestInfo[2].StartsWith("HTTP/", StringComparison.InvariantCultureIgnoreCase) ?
                double.Parse(requestInfo[2].Substring(5), CultureInfo.InvariantCulture) : 0.9;

            this._Headers = new Dictionary<string, string>();
            foreach (string line in lines)
            {
                // Splitting at the first colon only keeps later colons in the value, so "ST:
                // urn:a:b" gives key ST and value urn:a:b.
                string[] header = line.Split(new char[] { ':' }, 2);
                header = header.Select(s => s.Trim()).ToArray();

                // A value written in surrounding double quotes is stored without them.
                if (header[1].StartsWith("\"") && header[1].EndsWith("\"")) { header[1] = header[1].Substring(1, header[1].Length - 2); }
                // Two names that match after upper-casing make Add throw ArgumentException.
                this._Headers.Add(header[0].ToUpperInvariant(), header[1]);
            }

            this.Body = content;
        }

        public override string ToString()
        {
            StringBuilder request = new StringBuilder();

            // A version above 0.9 is written with one decimal, as " HTTP/1.1". Version 0.9 leaves
            // the version off the request line.
            request.AppendLine(this.Command + " " + this.Uri + (this.Version > 0.9 ? " HTTP/" + this.Version.ToString("F1", CultureInfo.InvariantCulture) : ""));
            foreach (var header in this.Headers) { request.AppendLine(header.Key + ": \"" + header.Value + "\""); }
            request.AppendLine();
            request.Append(this.Body);

            return request.ToString();
        }
    }
}
