using System;
using System.Web.Script.Serialization;
using VellaTia.Common;

namespace VellaTia.Controller
{
    public class HarvesterTemplateService : WebService, IHarvesterTemplateService
    {
        /// <summary>
        /// Initializes the harvester template service
        /// </summary>
        /// <param name="baseUri">Base address of the service</param>
        public HarvesterTemplateService(Uri baseUri) : base(BuildHtsUri(baseUri)) { }

        /// <summary>
        /// Get the harvester template via HTTP
        /// </summary>
        /// <param name="productQuery">Product query sent to the service</param>
        /// <returns>The harvester template, or null on failure</returns>
        public HarvesterTemplate GetHarvesterTemplates(string productQuery)
        {
            // Any failure, whether in the request or in parsing the JSON, becomes null, so callers
            // must check for null rather than catch.
            try
            {
                string jsonResponse = base.GetReponse(productQuery);
                return new JavaScriptSerializer().Deserialize<HarvesterTemplate>(jsonResponse);
            }
            catch { return null; }
        }

        /// <summary>
        /// Build the URI to request the HarvesterTemplate
        /// </summary>
        /// <param name="baseUri">Base address of the service</param>
        /// <returns>The harvester template address</returns>
        private static Uri BuildHtsUri(Uri baseUri)
        {
            // The builder keeps the scheme, host, port and query of the base address; only the
            // path is replaced.
            UriBuilder builder = new UriBuilder(baseUri);
            builder.Path = baseUri.AbsolutePath + "/solutions/harvestertemplate";
            return builder.Uri;
        }
    }
}
