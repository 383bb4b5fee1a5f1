/*
 * Execute gets the address from the COPManager singleton and sends the request. It reads the
 * answer even when the HTTP status is an error, parses it as XML, and then sets the status and the
 * result flags. Exceptions never leave Execute: any failure is logged and recorded as Errno -1
 * with ServerErrorCode. Each call resets the results, so callers read the flags after Execute
 * returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage.COPProtocol
{
    /// <summary>
    /// The status block of a cloud answer: &lt;status&gt;&lt;errno/&gt;&lt;message/&gt;
    /// &lt;errors&gt;&lt;error/&gt;...&lt;/errors&gt;&lt;/status&gt;.
    /// </summary>
    public class COPRequestStatus
    {
        /// <summary>
        /// The errno element when present, else the HTTP status of an error answer, else 0; -1 when
        /// the request failed outright.
        /// </summary>
        public int Errno { get; set; }
        public string Message { get; set; }
        public List<string> ErrorCodes { get; set; }
        /// <summary>
        /// The first address from DNS, or the host name itself when the lookup returns none.
        /// </summary>
        public string ServerIP { get; set; }

        /// <summary>
        /// Gives callers an empty message and an empty code list rather than null.
        /// </summary>
        public COPRequestStatus()
        {
            Message = string.Empty;
            ErrorCodes = new List<string>();
        }
    }

    public class COPStatusResponse
    {
        public COPRequestStatus RequestStatus { get; set; }
    }

    /// <summary>
    /// One request to the cloud: its XML body is posted to COPManager's address for the endpoint,
    /// and the XML answer is read back.
    /// </summary>
    public class COPRequest
    {
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The cloud's error codes for a wrong login or password, and for a login that must
        /// accept the terms of service first.
        /// </summary>
        internal const string InvalidLoginErrorCode = "1101";
        internal const string NeedTosErrorCode = "1200";
        /// <summary>
        /// Execute also puts this code into ErrorCodes itself whenever an exception ends the
        /// request.
        /// </summary>
        internal const string ServerErrorCode = "3801";

        public COPEndPoint EndPoint { get; private set; }
        public COPAction Action { get; private set; }
        /// <summary>
        /// Appended verbatim to the endpoint's address; null adds nothing.
        /// </summary>
        public string EndpointHash { get; private set; }
        public XDocument RequestData { get; set; }
        public XDocument ResponseData { get; private set; }
        public COPStatusResponse StatusResponse { get; private set; }
        public bool Success { get; private set; }
        public bool InvalidLoginOrPassword { get; private set; }
        public bool NeedTos { get; private set; }
        public string TosScope { get; private set; }

        public COPRequest(COPEndPoint endPoint, COPAction action)
            : this(endPoint, action, null)
        {
        }

        public COPRequest(COPEndPoint endPoint, COPAction action, string endpointHash)
        {
            EndPoint = endPoint;
            Action = action;
            EndpointHash = endpointHash;
        }

        /// <summary>
        /// Sends the request and returns the answer, or null when none could be read. The body is
        /// the root element: the declaration carries placeholder values that are not XML.
        /// </summary>
        public XDocument Execute()
        {
            COPManager manager = Singleton<COPManager>.Instance;
            string url = manager[EndPoint] + (EndpointHash ?? string.Empty);
            COPRequestStatus status = new COPRequestStatus();
            StatusResponse = new COPStatusResponse { RequestStatus = status };
            // Reset so a reused request does not keep a previous run's results.
            Success = InvalidLoginOrPassword = NeedTos = false;
            ResponseData = null;

            try
            {
                Uri uri = new Uri(url);
                // This lookup only fills ServerIP. A failed lookup throws and is recorded as a
                // failure below.
                IPAddress[] addresses = Dns.GetHostAddresses(uri.Host);
                status.ServerIP = addresses.Length > 0 ? addresses[0].ToString() : uri.Host;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                // The COPAction member's name becomes the HTTP method, e.g. GET or POST.
                request.Method = Action.ToString();
                request.ContentType = "text/xml; charset=utf-8";
                // Set only when positive; otherwise HttpWebRequest keeps its own default timeout.
                if (manager.EmilyTimeout > 0)
                    request.Timeout = manager.EmilyTimeout;
                // GET never sends a body. Other actions send the root element unformatted and
                // without a declaration.
                if (RequestData != null && RequestData.Root != null && Action != COPAction.GET)
                {
                    byte[] body = Encoding.UTF8.GetBytes(RequestData.Root.ToString(SaveOptions.DisableFormatting));
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                }

                string text;
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        text = reader.ReadToEnd();
                }
                catch (WebException ex)
                {
                    // No response means the server was never reached; rethrowing sends this to the
                    // outer catch.
                    if (ex.Response == null)
                        throw;
                    // An error answer is still read as XML. Its HTTP code is a provisional Errno,
                    // e.g. 404, which an errno element may replace.
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                        text = reader.ReadToEnd();
                    status.Errno = (int)((HttpWebResponse)ex.Response).StatusCode;
                }

                // A non-XML answer throws here, and ResponseData stays null.
                ResponseData = XDocument.Parse(text);
                XElement statusElement = ResponseData.Descendants("status").FirstOrDefault();
                if (statusElement != null)
                {
                    // A missing errno keeps the earlier value (HTTP code or 0); a non-numeric one
                    // throws and is recorded as a failure.
                    status.Errno = (int?)statusElement.Element("errno") ?? status.Errno;
                    status.Message = (string)statusElement.Element("message") ?? string.Empty;
                    status.ErrorCodes = statusElement.Descendants("error").Select(e => e.Value).ToList();
                }
                // Both conditions are needed: errno 0 with an error 1101 is not a success but sets
                // InvalidLoginOrPassword.
                Success = status.Errno == 0 && status.ErrorCodes.Count == 0;
                InvalidLoginOrPassword = status.ErrorCodes.Contains(InvalidLoginErrorCode);
                NeedTos = status.ErrorCodes.Contains(NeedTosErrorCode);
                // TosScope is set only when the 1200 code is present.
                if (NeedTos)
                    TosScope = new CopResponseReader(ResponseData).Scope;
            }
            catch (Exception ex)
            {
                // The returned ResponseData is null when the failure came before parsing.
                _logger.Error(ex, "COPRequest {0} to {1} failed", EndPoint, url);
                status.Errno = -1;
                status.Message = ex.Message;
                status.ErrorCodes = new List<string> { ServerErrorCode };
            }
            return ResponseData;
        }
    }
}
