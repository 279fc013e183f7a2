/*
 * Pairs an AutomaticDestination with a DateTime in an immutable holder, with both set once by the
 * constructor and exposed through read-only properties.
 */
using JumpList.Automatic;
using System;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        private readonly AutomaticDestination automaticDestination;
        private readonly DateTime timestamp;

        public AutomaticDestination AutomaticDestination => automaticDestination;

        public DateTime Timestamp => timestamp;

        /// <summary>
        /// Stores both arguments as given without validation, so a null destination is kept and
        /// returned by the property.
        /// </summary>
        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            this.automaticDestination = automaticDestination;
            this.timestamp = timestamp;
        }
    }
}
