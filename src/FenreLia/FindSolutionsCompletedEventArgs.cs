using System.Collections.Generic;
using System.ComponentModel;

namespace VellaTia.Controller
{
    /// <summary>
    /// Hold the Find Solutions task result
    /// </summary>
    public class FindSolutionsCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// Initializes a new instance with the results
        /// </summary>
        /// <param name="foundDocuments">Discovered documents</param>
        /// <param name="error">Error captured</param>
        /// <param name="cancelled">Task cancelled flag</param>
        /// <param name="state">Identifier to track thread</param>
        public FindSolutionsCompletedEventArgs(
            Dictionary<string, List<object>> foundDocuments,
            System.Exception error,
            bool cancelled,
            object state) : base(error, cancelled, state)
        {
            // Unlike the base class's own checks, this property can be read even when Error is set
            // or Cancelled is true.
            this.FoundDocuments = foundDocuments;
            // TaskId holds the same object the base class exposes as UserState.
            this.TaskId = state;
        }

        /// <summary>
        /// Gets the discovered documents
        /// </summary>
        public Dictionary<string, List<object>> FoundDocuments { get; private set; }

        /// <summary>
        /// Gets the task ID
        /// </summary>
        public object TaskId { get; private set; }
    }
}
