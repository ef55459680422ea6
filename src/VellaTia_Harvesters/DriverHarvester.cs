using System;
using System.IO;

namespace VellaTia.Harvesters
{
    /// <summary>
    /// Reads local files, such as the driver's, environment variables in the name expanded
    /// </summary>
    public class DriverHarvester : Harvester
    {
        protected override string Harvest(string address, string fileName)
        {
            string path = Environment.ExpandEnvironmentVariables(fileName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }
}
