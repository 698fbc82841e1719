/*
 * Extracts the SOAP action header from XML requests and flags the message as an error when the
 * response body holds a Fault element. Both results go into persistent metadata, which
 * MessageAnalyzer later moves into UrlOrAction and IsError. Matching uses local names only, so any
 * namespace or prefix is accepted.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;
using MetadataKeys = Zennotec.Projects.Lumberjack2.Shared.MetadataKeys;

namespace Zennotec.Projects.Lumberjack2.Client.Analysis.MessageAspectAnalyzers
{
    [Export(typeof(IMessageAspectAnalyzer))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class SoapMessageAspectAnalyzer : IMessageAspectAnalyzer
    {
        public bool IsTransient
        {
            get { return false; }
        }

        public IDictionary<string, string> Analyze(Model.Message message)
        {
            var analysis = new Dictionary<string, string>();
            if (message.RequestFormat == Model.MessagePartFormat.Xml)
            {
                try
                {
                    // Looks at direct children of the request root named Header, then at their
                    // children named Action. SingleOrDefault throws if more than one Action is
                    // found, and the catch below swallows that.
                    XElement action = (from requestEnvelope in XDocument.Parse(message.Request).Root.Elements()
                                       where requestEnvelope.Name.LocalName.Equals("Header")
                                       from requestHeader in requestEnvelope.Elements()
                                       where requestHeader.Name.LocalName.Equals("Action")
                                       select requestHeader).SingleOrDefault();
                    if (action != null)
                    {
                        // The action is stored before the response is parsed, so a response that
                        // fails to parse still leaves the action in the returned dictionary.
                        analysis[MetadataKeys.SoapAction] = action.Value;
                    }
                    // Only RequestFormat was checked above, so a non-XML response throws here and
                    // no error flag is set.
                    XElement body = (from responseEnvelope in XDocument.Parse(message.Response).Root.Elements()
                                     where responseEnvelope.Name.LocalName.Equals("Body")
                                     from responseBody in responseEnvelope.Elements()
                                     where responseBody.Name.LocalName.Equals("Fault")
                                     select responseBody).SingleOrDefault();
                    // soap:Fault indicates soap fault, this is an error
                    if (body != null)
                    {
                        analysis[MetadataKeys.IsError] = "true";
                    }
                }
                catch
                {
                    // we're catching and hiding any exceptions that get thrown because this is pretending to know a lot about input that might not be xml
                }
            }
            return analysis;
        }
    }
}
