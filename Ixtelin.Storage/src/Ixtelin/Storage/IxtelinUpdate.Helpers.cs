using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Ixtelin.Storage
{
    public partial class IxtelinUpdate
    {
        /// <summary>
        /// Notes a manifest field whose value this client cannot take; the value is left out.
        /// </summary>
        private static void LogValueNotTaken(string name, string value)
        {
            logger.Debug("{0}: value of {1} not taken [{2}]", MethodBase.GetCurrentMethod().Name, name, value);
        }
    }

    /// <summary>
    /// The proxy and credentials of the system, for downloads.
    /// </summary>
    internal static class RzNetHelper
    {
        internal static IWebProxy GetSystemWebProxy()
        {
            return WebRequest.GetSystemWebProxy();
        }

        internal static ICredentials GetSystemWebCredential()
        {
            return CredentialCache.DefaultCredentials;
        }
    }

    internal static class HtmlTextExtensions
    {
        /// <summary>
        /// The text without its HTML tags; null gives an empty text.
        /// </summary>
        internal static string RemoveHtmlTags(this string html)
        {
            return html == null ? string.Empty : WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", string.Empty));
        }
    }
}
