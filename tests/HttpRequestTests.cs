/*
 * These tests check that HttpRequest parses and prints messages. Parsing upper-cases the command
 * and header names, drops the quotes around header values and keeps the text after the blank line
 * as the body. A start line without an HTTP token gives version 0.9, and a start line without a
 * space throws. Printing writes Environment.NewLine line ends, and its output parses back to the
 * same request even under a culture with a decimal comma.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Xunit;

namespace Mivotro.UPnP.Tests
{
    public class HttpRequestTests
    {
        /// <summary>
        /// The lower-case command, mixed-case header names, quoted Man value and trailing body
        /// exercise each normalising step of the parser.
        /// </summary>
        const string Search = "m-search * HTTP/1.1\r\nHost: 239.255.255.250:1900\r\nMan: \"ssdp:discover\"\r\nST: urn:test:device:Light:1\r\n\r\nthe body";

        [Fact]
        public void ParsesAMessage()
        {
            HttpRequest request = new HttpRequest(Search);

            Assert.Equal("M-SEARCH", request.Command);
            Assert.Equal("*", request.Uri);
            Assert.Equal(1.1, request.Version);
            // Header names are keyed upper-case, and the quotes around the Man value are gone.
            Assert.Equal(new Dictionary<string, string> { { "HOST", "239.255.255.250:1900" }, { "MAN", "ssdp:discover" }, { "ST", "urn:test:device:Light:1" } },
                request.Headers);
            Assert.Equal("the body", request.Body);
            // Without a blank line there is no body, and Body is empty, not null.
            Assert.Equal("", new HttpRequest("GET /light HTTP/1.1\r\nHost: 127.0.0.1").Body);
        }

        [Fact]
        public void AStartLineWithoutHttpIsVersion09AndPrintsNone()
        {
            HttpRequest request = new HttpRequest("get", "/light", 0.9, new Dictionary<string, string>(), "");

            Assert.Equal(0.9, new HttpRequest("GET /light\r\n\r\n").Version);
            // A 0.9 request prints no HTTP token, and the lower-case "get" given to the
            // constructor prints upper-case.
            Assert.StartsWith("GET /light" + Environment.NewLine + Environment.NewLine, request.ToString());
        }

        [Fact]
        public void AStartLineWithoutASpaceThrows()
        {
            // "garbage" has no space to split the start line on, so parsing throws
            // IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => new HttpRequest("garbage"));
        }

        [Fact]
        public void PrintsWhatParsesBackTheSame()
        {
            // In a culture with a decimal comma, too, the version is read and written with a point.
            CultureInfo culture = CultureInfo.CurrentCulture;
            HttpRequest request, parsed;
            string text;
            // de-DE writes 1.1 as "1,1", so the version would come out wrong unless it is read and
            // written with the invariant point.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                request = new HttpRequest(Search);
                text = request.ToString();
                parsed = new HttpRequest(text);
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }

            // The version must parse as 1.1, and the printed start line must keep the point.
            Assert.Equal(1.1, request.Version);
            Assert.StartsWith("M-SEARCH * HTTP/1.1" + Environment.NewLine, text);
            Assert.Equal(request.Command, parsed.Command);
            Assert.Equal(request.Uri, parsed.Uri);
            Assert.Equal(request.Version, parsed.Version);
            Assert.Equal(request.Headers, parsed.Headers);
            Assert.Equal(request.Body, parsed.Body);
        }
    }
}
