/*
 * One builder's entry in a harvester template: its service, description and files to harvest.
 */
using System.Collections.Generic;

namespace VellaTia.Common
{
    public class HarvesterTemplateBuilder
    {
        public string Service { get; set; }

        public string Description { get; set; }

        public List<TemplateFile> Files { get; set; }
    }
}
