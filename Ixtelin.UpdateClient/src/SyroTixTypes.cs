using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Ixtelin.UpdateClient
{
    /// <summary>
    /// The manifest addresses of a product answer (ProductGet): its DownloadURLs/DownloadURL/URL.
    /// </summary>
    internal sealed class ProductGetResponse
    {
        public List<string> DownloadURLs { get; private set; }

        public ProductGetResponse(XDocument copResult)
        {
            DownloadURLs = copResult.Descendants(@"DownloadURLs").Descendants(@"DownloadURL").Select(u => (string)u.Element(@"URL")).Where(u => !String.IsNullOrEmpty(u)).ToList();
        }
    }

    /// <summary>
    /// One file of a product, by its address.
    /// </summary>
    internal sealed class ProductFile
    {
        public string DownloadURL { get; set; }
    }

    /// <summary>
    /// What one asynchronous download reports to its waiting caller.
    /// </summary>
    internal sealed class IxtelinDownloadDetails
    {
        public AutoResetEvent CompletedEvent { get; private set; }
        public string DownloadPath { get; set; }
        public bool Cancelled { get; set; }
        public Exception Error { get; set; }

        public IxtelinDownloadDetails(AutoResetEvent completedEvent)
        {
            CompletedEvent = completedEvent;
        }
    }
}
