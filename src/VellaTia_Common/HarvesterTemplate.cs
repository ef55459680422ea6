using System.Collections.Generic;

namespace VellaTia.Common
{
    /// <summary>
    /// The files to harvest for each builder of a product line, as the harvester template service gives it
    /// </summary>
    public class HarvesterTemplate
    {
        public List<HarvesterTemplateBuilder> Builders { get; set; }

        public int RecordCount { get; set; }
    }
}
