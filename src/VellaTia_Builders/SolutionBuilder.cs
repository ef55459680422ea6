/*
 * Sends one GET per parsed value set to the solution service named by the builder, and joins the
 * JSON lists it returns into one sequence capped at MaxRecordCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using VellaTia.Common;

namespace VellaTia.Builders
{
    /// <summary>
    /// Asks the solution service named Name for the documents of each parsed value set
    /// </summary>
    public abstract class SolutionBuilder : IBuilder<string>
    {
        protected SolutionBuilder(string name)
        {
            Name = name;
        }

        public Uri EnvironmentUri { get; set; }

        public ProductInstance ProductInstance { get; set; }

        public int MaxRecordCount { get; set; }

        public string Name { get; private set; }

        public IEnumerable<object> Build(ParseData<string> parseData)
        {
            // Trimming the slash keeps a single separator, so a base ending in /api/ gives
            // /api/solutions/sfs.
            var service = new WebService(new Uri(EnvironmentUri.AbsoluteUri.TrimEnd('/') + "/solutions/" + Name));
            var serializer = new JavaScriptSerializer();
            var documents = new List<object>();
            foreach (var values in parseData.Values)
            {
                // A set {model: X 1} with product line abc gives productLine=abc&model=X%201.
                string query = "productLine=" + Uri.EscapeDataString(ProductInstance.ProductLine)
                    + string.Concat(values.Select(v => "&" + Uri.EscapeDataString(v.Key) + "=" + Uri.EscapeDataString(v.Value)).ToArray());
                documents.AddRange(serializer.Deserialize<List<object>>(service.GetReponse(query)));
            }
            // Every value set has already been queried before Take runs, and MaxRecordCount 0
            // gives nothing.
            return documents.Take(MaxRecordCount);
        }
    }
}
