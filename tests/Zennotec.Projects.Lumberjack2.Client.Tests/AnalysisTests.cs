/*
 * Exercises the message analyzer that the shared fixture's factory provides, plus one analyzer
 * built by hand around throwing aspect analyzers. Analyze is called first and sets the lasting
 * facts on the message: formats, address, error flag. AnalyzeTransient then returns a message
 * whose metadata carries the HTML displays, and the original message must not gain those keys. The
 * tests cover how each kind of body is recognised and rendered, when a SOAP action or status code
 * counts, and that one failing aspect analyzer does not stop the ones after it.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Tests
{
    using System;
    using System.Collections.Generic;

    using Xunit;

    using Zennotec.Projects.Lumberjack2.Client.Analysis;
    using Zennotec.Projects.Lumberjack2.Client.Analysis.MessageAspectAnalyzers;
    using Zennotec.Projects.Lumberjack2.Client.Model;
    using Zennotec.Projects.Lumberjack2.Shared;

    /// <summary>
    /// The rules the capture and show jobs rest on, through the factory's analyzer.
    /// </summary>
    [Collection("Client")]
    public class AnalysisTests
    {
        private readonly IMessageAnalyzer m_Analyzer;

        public AnalysisTests(ClientFixture client)
        {
            // Resolved from the factory shared by the whole Client collection, so these tests run
            // the same analyzer that capture uses.
            m_Analyzer = client.Factory.GetInstance<IMessageAnalyzer>();
        }

        /// <summary>
        /// Each row gives a body, the format expected for it and a fragment expected in its HTML.
        /// For example, whitespace only is Empty and shows "&lt;i&gt;Empty&lt;/i&gt;", while "plain
        /// &lt;text&gt;" is Unknown and is escaped inside a pre block.
        /// </summary>
        [Theory]
        [InlineData(" \r\n ", MessagePartFormat.Empty, "<i>Empty</i>")]
        [InlineData("<a><b>1</b></a>", MessagePartFormat.Xml, ">b</span>")]
        [InlineData("{\"a\":[1,2]}", MessagePartFormat.Json, "&quot;a&quot;</span>")]
        [InlineData("plain <text>", MessagePartFormat.Unknown, "<pre>plain &lt;text&gt;</pre>")]
        public void EachPartGetsItsFormatAndItsTransientDisplay(string part, MessagePartFormat format, string display)
        {
            // The same text goes in as both request and response, so both formats and both
            // displays must agree.
            var message = new Message(ClientFixture.Package("rules", "http://shop/format", part, part));

            m_Analyzer.Analyze(message);
            // This runs after Analyze because the transient display works on a message whose
            // formats have already been set.
            Message analyzed = m_Analyzer.AnalyzeTransient(message);

            Assert.Equal(format, message.RequestFormat);
            Assert.Equal(format, message.ResponseFormat);
            Assert.Contains(display, analyzed.Metadata[MetadataKeys.FormattedRequest]);
            Assert.Equal(analyzed.Metadata[MetadataKeys.FormattedRequest], analyzed.Metadata[MetadataKeys.FormattedResponse]);
            // The colorizer's white background is stripped so the page's own shows through.
            Assert.DoesNotContain("background-color", analyzed.Metadata[MetadataKeys.FormattedRequest]);
            // The transient keys appear only on the returned copy, never on the message that was
            // passed in.
            Assert.DoesNotContain(MetadataKeys.FormattedRequest, message.Metadata.Keys);
        }

        [Fact]
        public void TheActionFillsOnlyAnEmptyAddressAndOnlyFaultsAndHttpErrorsAreErrors()
        {
            // The URL is already set, so the SOAP action must not replace it; the action is still
            // recorded in its own metadata key. The response holds no Fault, so the message is not
            // an error.
            var soap = new Message(ClientFixture.Package("rules", "http://shop/Orders.svc",
                "<Envelope><Header><Action>urn:Orders/List</Action></Header><Body /></Envelope>",
                "<Envelope><Body><ListResponse /></Body></Envelope>"));
            // A 304 is a redirect, not an HTTP error, so this message must stay a success.
            var redirect = new Message(ClientFixture.Package("rules", "http://shop/moved", string.Empty, string.Empty,
                new Dictionary<string, string> { [MetadataKeys.HttpResponseCode] = "304" }));

            m_Analyzer.Analyze(soap);
            m_Analyzer.Analyze(redirect);

            Assert.Equal("http://shop/Orders.svc", soap.UrlOrAction);
            Assert.Equal("urn:Orders/List", soap.Metadata[MetadataKeys.SoapAction]);
            Assert.False(soap.IsError);
            Assert.False(redirect.IsError);
        }

        [Fact]
        public void AFailingAnalyzerIsSkipped()
        {
            // A persistent and a transient failing analyzer each sit in front of a working one.
            // The 503 flag and the Empty display then show that the analyzers after each throw
            // still ran.
            var analyzer = new MessageAnalyzer(new IMessageAspectAnalyzer[]
            {
                new FailingAnalyzer(false), new RestStatusCodeMessageAspectAnalyzer(),
                new FailingAnalyzer(true), new EmptyFormattingMessageAspectAnalyzer(),
            });
            var message = new Message(ClientFixture.Package("rules", "http://shop/down", string.Empty, string.Empty,
                new Dictionary<string, string> { [MetadataKeys.HttpResponseCode] = "503" }));

            analyzer.Analyze(message);

            Assert.True(message.IsError);
            Assert.Equal("<i>Empty</i>", analyzer.AnalyzeTransient(message).Metadata[MetadataKeys.FormattedResponse]);
        }

        /// <summary>
        /// Throws on every call; IsTransient picks which of the two analysis passes it falls into.
        /// </summary>
        private class FailingAnalyzer : IMessageAspectAnalyzer
        {
            public FailingAnalyzer(bool isTransient)
            {
                IsTransient = isTransient;
            }

            public bool IsTransient { get; }

            public IDictionary<string, string> Analyze(Message message)
            {
                throw new InvalidOperationException("analysis failed");
            }
        }
    }
}
