using System;
using System.Net;
using System.Text;

namespace VellaTia.Common
{
    /// <summary>
    /// A web service answering HTTP GET requests at one address
    /// </summary>
    public class WebService
    {
        private readonly Uri _uri;

        public WebService(Uri uri)
        {
            _uri = uri;
        }

        /// <summary>
        /// Gets the body of the answer to the query; a failure throws
        /// </summary>
        public string GetReponse(string query)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                return client.DownloadString(new UriBuilder(_uri) { Query = query }.Uri);
            }
        }
    }
}
