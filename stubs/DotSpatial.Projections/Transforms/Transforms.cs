// Stand-in for DotSpatial.Projections.Transforms (DotSpatial) written for this project: the transform
// descriptors that a ProjectionInfo carries (name and proj4 name); the arithmetic is done by ProjNET.
namespace DotSpatial.Projections.Transforms
{
    public interface ITransform
    {
        string Name { get; }
        string Proj4Name { get; }
    }

    public class Transform : ITransform
    {
        public string Name { get; protected set; }
        public string Proj4Name { get; protected set; }

        internal static ITransform FromProj4Name(string proj4Name)
        {
            // Any other proj4 name gives null here, which FromProj4String turns into
            // NotSupportedException; DotSpatial knows many more transforms.
            switch (proj4Name)
            {
                case "utm": return new UniversalTransverseMercator();
                case "tmerc": return new TransverseMercator();
                case "ortho": return new Orthographic();
                case "laea": return new LambertAzimuthalEqualArea();
                default: return null;
            }
        }
    }

    public class TransverseMercator : Transform
    {
        public TransverseMercator()
        {
            Name = "Transverse_Mercator";
            Proj4Name = "tmerc";
        }
    }

    public class UniversalTransverseMercator : TransverseMercator
    {
        public UniversalTransverseMercator()
        {
            Proj4Name = "utm";
        }
    }

    public class Orthographic : Transform
    {
        public Orthographic()
        {
            Name = "Orthographic";
            Proj4Name = "ortho";
        }
    }

    public class LambertAzimuthalEqualArea : Transform
    {
        public LambertAzimuthalEqualArea()
        {
            Name = "Lambert_Azimuthal_Equal_Area";
            Proj4Name = "laea";
        }
    }
}
