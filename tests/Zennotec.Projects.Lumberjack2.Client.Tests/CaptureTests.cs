/*
 * Drives the running listener through TCP connections and reads back what the repository stored.
 * Each test makes its source unique with a Guid, so its query finds only its own messages in the
 * shared store. Most tests send through the fixture's Capture, which turns collecting on, writes
 * the frames and waits for them to be stored. The piecewise test opens its own connection and sets
 * collecting by hand. The sleeps wait on the listener's once-a-second poll.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Sockets;
    using System.Threading;

    using Xunit;

    using Zennotec.Projects.Lumberjack2.Client.Model;
    using Zennotec.Projects.Lumberjack2.Shared;

    [Collection("Client")]
    public class CaptureTests
    {
        /// <summary>
        /// A SOAP 1.2 envelope whose WS-Addressing Action header becomes the address, because this
        /// package is sent with no URL.
        /// </summary>
        private const string SoapRequest =
            "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\">" +
            "<s:Header><a:Action>urn:Orders/Place</a:Action></s:Header><s:Body><Place /></s:Body></s:Envelope>";

        /// <summary>
        /// A response holding a Fault element, which must make the stored message an error.
        /// </summary>
        private const string SoapFault =
            "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body><s:Fault><s:Reason>No</s:Reason></s:Fault></s:Body></s:Envelope>";

        private readonly ClientFixture m_Client;

        public CaptureTests(ClientFixture client)
        {
            m_Client = client;
        }

        [Fact]
        public void CollectedFramesAreAnalysedAndStored()
        {
            string source = "capture-" + Guid.NewGuid();
            // One SOAP exchange with no URL, and one REST call that returns 404 with a JSON body.
            Message[] stored = m_Client.Capture(
                source,
                ClientFixture.Package(source, null, SoapRequest, SoapFault),
                ClientFixture.Package(source, "http://shop/api/orders/7", string.Empty, "{\"error\":\"missing\"}",
                    new Dictionary<string, string> { [MetadataKeys.HttpResponseCode] = "404" }));

            Assert.Equal(2, stored.Length);
            // Messages are picked by request format rather than by position, so the test does not
            // depend on store order.
            Message soap = stored.Single(m => m.RequestFormat == MessagePartFormat.Xml);
            Assert.Equal("urn:Orders/Place", soap.UrlOrAction);
            Assert.True(soap.IsError);
            Assert.Equal(MessagePartFormat.Xml, soap.ResponseFormat);
            // The action and the error flag come out as UrlOrAction and IsError, so the stored
            // metadata is expected to hold neither key.
            Assert.DoesNotContain(MetadataKeys.SoapAction, soap.Metadata.Keys);
            Assert.DoesNotContain(MetadataKeys.IsError, soap.Metadata.Keys);
            // Transient formatting is shown, never stored.
            Assert.DoesNotContain(MetadataKeys.FormattedRequest, soap.Metadata.Keys);

            // The REST request body is an empty string, which makes its format Empty and tells it
            // apart from the SOAP message.
            Message rest = stored.Single(m => m.RequestFormat == MessagePartFormat.Empty);
            Assert.Equal("http://shop/api/orders/7", rest.UrlOrAction);
            Assert.True(rest.IsError);
            Assert.Equal(MessagePartFormat.Json, rest.ResponseFormat);
            // The fixture's Package always sets Duration to 1234, so this checks the value
            // survives storage unchanged.
            Assert.Equal(1234, rest.Duration);
        }

        [Fact]
        public void AFrameSentInPiecesIsStoredAndAClosedConnectionIsReleased()
        {
            string source = "pieces-" + Guid.NewGuid();
            // The frame is a 4-byte length followed by the serialized package, so the first byte
            // sent alone is a partial length.
            byte[] frame = ClientFixture.Frame(ClientFixture.Package(source, "http://shop/pieces", "{}", "{}"));
            // This test sends over its own connection rather than through Capture, so it switches
            // collecting itself and switches it back in finally for the tests that follow.
            m_Client.Listener.IsCollecting = true;
            try
            {
                // A second connection, separate from the fixture's hook, so closing it leaves the
                // shared connection open.
                using (var hook = new TcpClient(Globals.DefaultClientHost, Globals.DefaultClientPort))
                {
                    NetworkStream stream = hook.GetStream();
                    stream.Write(frame, 0, 1);
                    // The listener polls once a second, so it finds the first byte of the length alone.
                    Thread.Sleep(1500);
                    stream.Write(frame, 1, frame.Length - 1);
                    // Closing only the send side signals end of stream to the client while this
                    // socket can still read the client's close.
                    hook.Client.Shutdown(SocketShutdown.Send);

                    Assert.Equal("http://shop/pieces", Assert.Single(m_Client.WaitForStored(source, 1)).UrlOrAction);
                    // Once the hook has closed its side, the client closes the connection too.
                    stream.ReadTimeout = 5000;
                    // A read of zero bytes means the client has closed its end. The 5000 ms
                    // timeout makes the read throw instead of blocking forever if the client never
                    // closes.
                    Assert.Equal(0, stream.Read(new byte[1], 0, 1));
                }
            }
            finally
            {
                m_Client.Listener.IsCollecting = false;
            }
        }

        [Fact]
        public void FramesAreReadButNotStoredWhileNotCollecting()
        {
            string source = "idle-" + Guid.NewGuid();
            // Sent while collecting is off, over the same connection Capture uses next.
            m_Client.Send(ClientFixture.Package(source, "http://shop/ignored", "{}", "{}"));
            // The listener polls its connection once a second; the frame must be read before the switch.
            Thread.Sleep(2500);

            // Frames of one connection are stored in order: the first would be found first.
            Message stored = Assert.Single(m_Client.Capture(source, ClientFixture.Package(source, "http://shop/kept", "{}", "{}")));

            // Only the second URL may be in the store, which proves the frame sent while idle was
            // read and then dropped.
            Assert.Equal("http://shop/kept", stored.UrlOrAction);
        }

        [Fact]
        public void ExtensionAnalyzersTakePart()
        {
            string source = "extension-" + Guid.NewGuid();
            // The fixture copies this test assembly into Extensions, so the ExtensionAnalyzer it
            // exports should run during capture.
            Message stored = Assert.Single(m_Client.Capture(source, ClientFixture.Package(source, "http://shop/api", "{}", "{}")));

            // The stored value matches this message's source, so the extension's non-transient
            // output was kept with the message.
            Assert.Equal(source, stored.Metadata["Extension.Seen"]);
        }
    }
}
