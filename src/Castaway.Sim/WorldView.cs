using System;
using System.Collections.Generic;

namespace Castaway.Sim
{
    /// <summary>
    /// Everything the filter is allowed to know about the world, as plain data.
    /// The game fills one in from its node graph; a test fills one in by
    /// hand. Requirement checks read this and nothing else, so both are
    /// judged alike.
    /// </summary>
    public sealed class WorldView
    {
        public TimeOfDay TimeOfDay;
        public Weather Weather;
        public Rating Rating;
        /// <summary>
        /// Set when the view is constructed. A test that needs a fixed date must assign it.
        /// </summary>
        public DateTime Date = DateTime.Today;
        public bool Seasonal = true;
        public double NowHours;
        /// <summary>
        /// Default string sets compare ordinally, so names are case-sensitive.
        /// </summary>
        public HashSet<string> Characters = new HashSet<string>();
        public HashSet<string> Props = new HashSet<string>();
        public HashSet<string> Anchors = new HashSet<string>();
    }
}
