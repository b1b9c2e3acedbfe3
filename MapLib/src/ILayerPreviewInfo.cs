/*
 * Declares what a layer preview exposes for listing and selection: grower, farm, layer, field and
 * season names, its file, index, pixel size and selected state, with change notifications so bound
 * views can refresh.
 */
namespace MapLib
    {
    using System.ComponentModel;

    public interface ILayerPreviewInfo:
        INotifyPropertyChanged
        {
        string GrowerName { get; set; }
        string FarmName { get; set; }
        string LayerName { get; set; }
        string LayerDisplayName { get; set; }
        string FieldName { get; set; }
        string SeasonName { get; set; }
        string Filename { get; set; }

        string FilenameShort { get; }

        int LayerIndex { get; set; }
        double PixelSize { get; set; }

        bool IsSelected { get; set; }
        }
    }
