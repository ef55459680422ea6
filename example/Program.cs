/*
 * Takes a service base address and a product instance string from the command line, prints the
 * harvester template for the instance's product line, then runs an asynchronous document search
 * and, once it reports completion, a synchronous one.
 */
using System;
using System.Threading;
using VellaTia.Common;
using VellaTia.Controller;

namespace Example
{
    /// <summary>
    /// Finds the solution documents of a device: Example.exe &lt;service base address&gt; &lt;product instance&gt;
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var serviceUri = new Uri(args[0]);
            string productInstance = args[1];
            var fenreLia = new FenreLia(serviceUri, new[] { "sfs" }, new HarvesterTemplateService(serviceUri), false);

            // ProductLine comes from the productLine=value pair: productLine=abc&serialNumber=7
            // gives abc, and a string without that pair gives an empty string.
            HarvesterTemplate template = fenreLia.GetHarvesterTemplate(new ProductInstance(productInstance).ProductLine, false);
            Console.WriteLine("Harvester template: {0}", template == null ? "none" : template.RecordCount + " records at most");
            if (template != null)
            {
                foreach (var builder in template.Builders)
                {
                    Console.WriteLine("  builder {0} ({1})", builder.Service, builder.Description);
                    builder.Files.ForEach(file => Console.WriteLine("    {0} from {1}, {2}", file.FileName, file.Source, file.MatchType));
                }
            }

            // Main blocks on this event until the completed handler sets it, so the synchronous
            // search below starts only after the asynchronous one has reported.
            var completed = new ManualResetEvent(false);
            fenreLia.FindSolutionDocumentsProgressChanged += (sender, e) => Console.WriteLine("{0}%: {1}", e.ProgressPercentage, e.EventDetails);
            fenreLia.FindSolutionDocumentsCompleted += (sender, e) =>
            {
                Console.WriteLine("Completed: {0} services with documents, error: {1}", e.FoundDocuments.Count, e.Error == null ? "none" : e.Error.Message);
                completed.Set();
            };
            fenreLia.FindSolutionDocumentsAysnc(productInstance);
            completed.WaitOne();

            // Passed by ref, so the value printed next is whatever the call leaves in
            // productInstance.
            fenreLia.FindSolutionDocuments(ref productInstance);
            Console.WriteLine("Product instance: {0}", productInstance);
        }
    }
}
