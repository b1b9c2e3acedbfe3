using System;

namespace ControlGradeDesign
{
    /// <summary>
    /// Thrown when the projection that comes with a file cannot be interpreted; the import then
    /// asks the user to choose one.
    /// </summary>
    public class ProjectionException : Exception
    {
        public ProjectionException(string message) : base(message)
        {
        }

        public ProjectionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
