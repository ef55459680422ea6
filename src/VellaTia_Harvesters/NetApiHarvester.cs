using System.IO;
using System.Net;

namespace VellaTia.Harvesters
{
    /// <summary>
    /// Requests the files from the device's web server
    /// </summary>
    public class NetApiHarvester : Harvester
    {
        /// <summary>
        /// Gets the text of a file when the device gives no answer
        /// </summary>
        protected virtual string NoAnswerText
        {
            get { return null; }
        }

        /// <summary>
        /// Gives null when the device answers with an error status such as 404, and NoAnswerText
        /// for any other failure, such as a refused or timed-out connection.
        /// </summary>
        protected override string Harvest(string address, string fileName)
        {
            var request = WebRequest.Create("http://" + address + "/" + fileName);
            request.Timeout = RequestTimeout;
            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // Disposes the error response, if there is one, so its connection is released.
                using (ex.Response)
                {
                    return ex.Status == WebExceptionStatus.ProtocolError ? null : NoAnswerText;
                }
            }
        }
    }
}
