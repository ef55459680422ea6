using System;
using System.Collections.Generic;
using VellaTia.Common;

namespace VellaTia.Builders
{
    public interface IBuilder<T>
    {
        Uri EnvironmentUri { get; set; }

        ProductInstance ProductInstance { get; set; }

        int MaxRecordCount { get; set; }

        string Name { get; }

        /// <summary>
        /// Finds the solution documents for the parsed values
        /// </summary>
        IEnumerable<object> Build(ParseData<T> parseData);
    }
}
