/*
 * String keys for message metadata. MessageAnalyzer consumes and removes SoapAction and IsError,
 * and the formatting analyzers write FormattedRequest and FormattedResponse.
 */
namespace Zennotec.Projects.Lumberjack2.Shared
{
    public static class MetadataKeys
    {
        public const string SoapAction = "Global.SoapAction";
        public const string IsError = "Global.Error";
        public const string FormattedRequest = "Global.FormattedRequest";
        public const string FormattedResponse = "Global.FormattedResponse";

        public const string HttpRequestPrefix = "Http.Request";
        public const string HttpResponsePrefix = "Http.Response";

        /// <summary>
        /// This key begins with HttpResponsePrefix, and RestStatusCodeMessageAspectAnalyzer reads
        /// only its value's first character.
        /// </summary>
        public const string HttpResponseCode = "Http.Response.Code";
    }
}
