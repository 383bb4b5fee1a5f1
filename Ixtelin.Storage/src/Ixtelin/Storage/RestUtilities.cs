using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using Ixtelin.Emily.Common;
using Ixtelin.Storage.Properties;
using Newtonsoft.Json;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Plain HTTP calls with headers, for the cloud's REST services.
    /// </summary>
    internal static class HttpWebResponseUtility
    {
        /// <summary>
        /// The body of a GET; an error status throws a WebException.
        /// </summary>
        internal static string CreateGetHttpResponse(Dictionary<string, string> headers, string url, Dictionary<string, string> moreHeaders = null)
        {
            return Send("GET", url, null, headers, moreHeaders);
        }

        internal static string Send(string method, string url, string body, params Dictionary<string, string>[] headerSets)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = Settings.Instance.EmilyTimeout;
            foreach (Dictionary<string, string> headers in headerSets)
            {
                if (headers == null)
                    continue;
                foreach (KeyValuePair<string, string> header in headers)
                    request.Headers[header.Key] = header.Value;
            }
            if (method != "GET")
            {
                byte[] data = Encoding.UTF8.GetBytes(body ?? string.Empty);
                request.ContentType = "application/json";
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }

    internal static class COPUtils
    {
        /// <summary>
        /// The code that names this client's service to the consent services: its project.
        /// </summary>
        internal static string ServiceCode()
        {
            return Singleton<MainStorage>.Instance.ProjectName;
        }

        /// <summary>
        /// Posts the body, if any, with the headers and returns the answer.
        /// </summary>
        internal static string RequestHttpsUrl(string body, string url, Dictionary<string, string> headers)
        {
            return HttpWebResponseUtility.Send("POST", url, body, headers);
        }
    }

    /// <summary>
    /// The terms-of-service service: the documents of a scope, and the files they link to.
    /// </summary>
    internal static class MiscRestUtility
    {
        private static readonly ILogger logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal static TosResponse GetIxtelinTOSFromEden(TosFormat tosFormat, MainStorage storage, string scope)
        {
            try
            {
                string url = string.Format("{0}?scope={1}&format={2}", Settings.Instance.IxtelinTosUrl, Uri.EscapeDataString(scope ?? string.Empty), tosFormat.ToString().ToLowerInvariant());
                Dictionary<string, string> headers = new Dictionary<string, string> { { "servicecode", COPUtils.ServiceCode() } };
                return JsonConvert.DeserializeObject<TosResponse>(HttpWebResponseUtility.CreateGetHttpResponse(headers, url));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "GetIxtelinTOS failed");
                return new TosResponse { HasException = true, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Downloads a consent document into the terms-of-service folder; empty on failure.
        /// </summary>
        internal static string GetConsentFileFromUrl(MainStorage storage, string url)
        {
            try
            {
                string fileName = Path.GetFileName(new Uri(url).AbsolutePath);
                string path = Path.Combine(storage.TosStorageFolderPath, string.IsNullOrEmpty(fileName) ? "consent.html" : fileName);
                using (WebClient client = new WebClient())
                    client.DownloadFile(url, path);
                return path;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Consent file {0} not downloaded", url);
                return string.Empty;
            }
        }
    }
}
