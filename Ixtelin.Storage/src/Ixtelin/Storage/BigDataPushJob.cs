/*
 * Push checks the whole batch before any network traffic, and it stops at the first failure: login
 * state, offline mode, the list, each file's existence, then the access token. Only after those
 * checks does it upload the files in list order. PushFile makes two web requests per file. The
 * first is an authorised JSON POST that returns an upload address; the second is a plain PUT of
 * the file's bytes to that address. ExecutionCancelled is cleared when a push starts and is
 * checked only between files, so a file already being sent runs to its end.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using Ixtelin.Emily.Common;
using Ixtelin.Storage.Properties;
using Newtonsoft.Json.Linq;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Uploads data files to the cloud: for each file it asks the big-data service for an upload
    /// address with the user's access token, then puts the file's bytes there.
    /// </summary>
    internal class BigDataPushJob
    {
        /// <summary>
        /// One logger shared by every job, named after the declaring type.
        /// </summary>
        private static readonly ILogger logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly MainStorage storage;

        /// <summary>
        /// Set to stop a running push before its next file.
        /// </summary>
        public bool ExecutionCancelled { get; set; }

        public BigDataPushJob(MainStorage storage)
        {
            this.storage = storage;
        }

        public BigDataPushStatus Push(string[] dataFileList)
        {
            // Cleared here so a cancel left over from an earlier push does not stop this one.
            ExecutionCancelled = false;
            if (storage.CurrentUser == null)
                return BigDataPushStatus.NotLoggedIn;
            if (storage.CurrentUser.OfflineMode)
                return BigDataPushStatus.OfflineMode;
            // Array.Exists rejects the list if any entry is null or empty: {"a.dat", ""} gives
            // InvalidInput and nothing is uploaded.
            if (dataFileList == null || dataFileList.Length == 0 || Array.Exists(dataFileList, string.IsNullOrEmpty))
                return BigDataPushStatus.InvalidInput;
            // Every file is checked before the first upload, so a missing file fails the batch
            // while nothing has been sent yet.
            foreach (string file in dataFileList)
            {
                if (!File.Exists(file))
                    return BigDataPushStatus.FailedFileNotExist;
            }

            // The token is fetched once and reused for every file in the batch.
            string accessToken = storage.CurrentAccessToken();
            if (string.IsNullOrWhiteSpace(accessToken))
                return BigDataPushStatus.FailedAccessToken;

            foreach (string file in dataFileList)
            {
                if (ExecutionCancelled)
                    return BigDataPushStatus.Cancelled;
                // The first non-success status ends the push. Files already sent stay uploaded,
                // and the rest are not attempted.
                BigDataPushStatus status = PushFile(file, accessToken);
                if (status != BigDataPushStatus.Successful)
                    return status;
            }
            return BigDataPushStatus.Successful;
        }

        private BigDataPushStatus PushFile(string file, string accessToken)
        {
            byte[] data;
            try
            {
                // The whole file is held in memory, and its length is the size reported to the
                // server.
                data = File.ReadAllBytes(file);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "BigDataPush cannot read {0}", file);
                return BigDataPushStatus.FailedCannotReadFile;
            }

            string uploadUrl;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // "uploadurl" is appended directly to the configured server text. A file
                    // C:\d\a.dat of 1024 bytes posts {"file_name":"a.dat","size":1024}.
                    string answer = client.UploadString(Settings.Instance.BigDataServer + "uploadurl", new JObject { { "file_name", Path.GetFileName(file) }, { "size", data.Length } }.ToString());
                    // An answer without "upload_url" yields null, which the check below turns into
                    // FailedUploadUrl.
                    uploadUrl = (string)JObject.Parse(answer)["upload_url"];
                }
            }
            catch (WebException ex)
            {
                logger.Error(ex, "BigDataPush upload address for {0}", file);
                // No response object means no HTTP answer arrived (name lookup, connection,
                // timeout), giving NetworkError. An HTTP error status carries a response and gives
                // FailedUploadUrl.
                return ex.Response == null ? BigDataPushStatus.NetworkError : BigDataPushStatus.FailedUploadUrl;
            }
            if (string.IsNullOrEmpty(uploadUrl))
                return BigDataPushStatus.FailedUploadUrl;

            try
            {
                using (WebClient client = new WebClient())
                {
                    // This client sets no Authorization header: the returned address is used as it
                    // stands, with the raw bytes as the PUT body.
                    client.UploadData(uploadUrl, "PUT", data);
                }
                return BigDataPushStatus.Successful;
            }
            catch (WebException ex)
            {
                logger.Error(ex, "BigDataPush upload of {0}", file);
                // The same split as above: no response gives NetworkError, and any HTTP error
                // status gives FailedUnspecifiedError.
                return ex.Response == null ? BigDataPushStatus.NetworkError : BigDataPushStatus.FailedUnspecifiedError;
            }
        }
    }
}
