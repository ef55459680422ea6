using System.Collections.Generic;
using VellaTia.Common;

namespace VellaTia.Harvesters
{
    public interface IHarvester
    {
        /// <summary>
        /// Harvests the template's files for a product instance, one harvested file per template file, in order
        /// </summary>
        IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> files);
    }
}
