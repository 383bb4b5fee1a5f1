/*
 * Builds the XML body for the plug-in requests and decides whether a server's TLS certificate is
 * accepted. Element names come from StringResolver by number, so the body's shape is fixed here
 * while its names live elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage.COPProtocol
{
    public partial class COPManager
    {
        /// <summary>
        /// Plug-in and unplug requests: the user's session and one device entry per plug-in.
        /// </summary>
        private COPRequest CreatePluginRequest(COPEndPoint endPoint, IxtelinUser user, List<IxtelinPlugin> pluginList)
        {
            // Always a POST; the caller picks the endpoint, so plug-in and unplug share this body.
            var COPRequest = new COPRequest(endPoint, COPAction.POST);
            // A session element with the user's server ID and token, then a list element with one
            // device entry per plug-in. An empty pluginList gives an empty list element.
            COPRequest.RequestData = new XDocument(
                            new XElement(StringResolver(2455),
                                new XElement(StringResolver(2460),
                                    new XElement(StringResolver(5297), user.ServerID),
                                    new XElement(StringResolver(5302), user.ServerToken)
                                ),
                                new XElement(StringResolver(5311),
                                    pluginList.Select(plugin => DeviceElement(plugin.PID, plugin.VID, plugin.SerialNumber))
                                )
                            )
                        );
            return COPRequest;
        }

        /// <summary>
        /// Internal and static so that other builders can emit the same device entry; it writes
        /// PID, VID and serial number in that order.
        /// </summary>
        internal static XElement DeviceElement(uint pid, uint vid, string serialNumber)
        {
            return new XElement(StringResolver(5328),
                        new XElement(StringResolver(12094), pid),
                        new XElement(StringResolver(13866), vid),
                        new XElement(StringResolver(13871), serialNumber));
        }

        /// <summary>
        /// A certificate passes when the system trusts it, or when it is one of the program's own
        /// trusted certificates.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // A certificate the system already accepts passes without consulting
            // TrustedCertificates.
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;
            if (certificate == null || TrustedCertificates == null)
                return false;
            // Otherwise only the thumbprint is compared, so a listed certificate passes even with
            // chain or name errors.
            string thumbprint = new X509Certificate2(certificate).Thumbprint;
            // Cast requires every entry to be an X509Certificate2, or it throws
            // InvalidCastException.
            return TrustedCertificates.Cast<X509Certificate2>().Any(c => c.Thumbprint == thumbprint);
        }
    }
}
