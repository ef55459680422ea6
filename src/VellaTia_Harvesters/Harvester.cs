using System.Collections.Generic;
using VellaTia.Common;

namespace VellaTia.Harvesters
{
    /// <summary>
    /// Harvests the files one by one, each only when the caller asks for it
    /// </summary>
    public abstract class Harvester : IHarvester
    {
        protected const int RequestTimeout = 10000;

        public IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> files)
        {
            string address = new ProductInstance(productInstance).Address;
            foreach (var file in files)
            {
                yield return new HarvestedFile { Filename = file.FileName, Text = Harvest(address, file.FileName) };
            }
        }

        /// <summary>
        /// Gets the text of one file, null where there is none
        /// </summary>
        protected abstract string Harvest(string address, string fileName);
    }
}
