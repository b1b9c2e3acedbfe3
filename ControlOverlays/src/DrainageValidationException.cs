using System;

namespace ControlOverlays
{
    /// <summary>
    /// The water flow along the contour banks could not be worked out from the data given.
    /// </summary>
    public class DrainageValidationException : Exception
    {
        public DrainageValidationException(string message) : base(message)
        {
        }
    }
}
