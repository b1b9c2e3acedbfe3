// Stand-in for netDxf (the DXF library by Daniel Carvajal) written for this project: DxfObject and the
// LAYER and LTYPE table entries.
namespace netDxf
{
    public abstract class DxfObject
    {
        /// <summary>The handle read from the file (group 5); null for objects made in code.</summary>
        public string Handle { get; internal set; }
    }
}

namespace netDxf.Tables
{
    public class Layer : DxfObject
    {
        public Layer(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public AciColor Color { get; set; } = AciColor.Default;
        public bool IsVisible { get; set; } = true;
    }

    public class Linetype : DxfObject
    {
        public Linetype(string name, string description)
        {
            Name = name;
            Description = description;
        }

        internal static Linetype ByLayer => new Linetype("ByLayer", "");

        internal string Name { get; }
        internal string Description { get; }
    }
}
