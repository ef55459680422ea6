using System.Collections.Generic;
using System.ComponentModel;

namespace VellaTia.Controller
{
    /// <summary>
    /// Hold the Find Solutions message to render
    /// </summary>
    public class FindSolutionProgressChangedEventArgs : ProgressChangedEventArgs
    {
        /// <summary>
        /// Initializes a new instance with the results
        /// </summary>
        /// <param name="progressPercentage">Percentage of task so far completed</param>
        /// <param name="eventDetails">Display message</param>
        /// <param name="foundDocuments">Discovered documents</param>
        /// <param name="state">Identifier to track thread</param>
        public FindSolutionProgressChangedEventArgs(
            int progressPercentage,
            string eventDetails,
            Dictionary<string, List<object>> foundDocuments,
            object state) : base(progressPercentage, state)
        {
            // The dictionary is kept by reference, not copied, so handlers see the same instance
            // the caller passed in.
            this.FoundDocuments = foundDocuments;
            this.EventDetails = eventDetails;
            // TaskId holds the same object the base class exposes as UserState.
            this.TaskId = state;
        }

        /// <summary>
        /// Gets the discovered documents
        /// </summary>
        public Dictionary<string, List<object>> FoundDocuments { get; private set; }

        /// <summary>
        /// Gets the progress message
        /// </summary>
        public string EventDetails { get; private set; }

        /// <summary>
        /// Gets the task ID
        /// </summary>
        public object TaskId { get; private set; }
    }
}
