using DotSpatial.Projections;

namespace CommonWindows.HelperCode
{
    /// <summary>
    /// A projection with the display name it is listed under in the projection combo boxes.
    /// </summary>
    public class ProjectionInfoHolder
    {
        public ProjectionInfoHolder(string name, ProjectionInfo projection)
        {
            Name = name;
            Projection = projection;
        }

        public string Name { get; }

        public ProjectionInfo Projection { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
