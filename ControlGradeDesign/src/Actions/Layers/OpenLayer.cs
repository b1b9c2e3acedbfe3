/*
 * Opens a single file as a layer. The filename and index are wrapped in one-element arrays for the
 * multi-file base action, and the script is then replaced with one that records the single
 * filename and index.
 */
namespace ControlGradeDesign.Actions.Layers
{
    using ControlLayerManagement.Models;
    
    public class OpenLayer : OpenLayers
    {
        //Constructor
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "filename", "index", "openAs", "overlay", "utmZone", "utmZoneNs" };
        public OpenLayer(LayerVariablesCollection layersCollection, string filename, int index, int openAs, bool overlay, int utmZone, string utmZoneNs)
            : base( layersCollection, new string[] { filename }, new int[] { index }, 
                   openAs, overlay, utmZone, utmZoneNs)
        {
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, filename, index, openAs, overlay, utmZone, utmZoneNs);
        }
    }
}
