/*
 * Holds one listed TORDARA layer for selection and binding. TordaraLayerList fills it, and
 * TordaraRead takes Filename, LayerIndex and CompressionMethod back from it to load the layer.
 * Each setter except CompressionMethod stores its value through the base class's setValue.
 */
namespace VelroRa.HelperCode
    {
    using System.IO;
    using CommonLib.HelperCode;
    using MapLib;
    using VelroRa.HelperCode.FileComponents;

    /// <summary>
    /// A layer of a TORDARA file as listed before it is read.
    /// </summary>
    public class TordaraLayerPreviewInfo : NotifyPropertyChanged, ILayerPreviewInfo
        {
        private string _growerName;
        private string _farmName;
        private string _layerName;
        private string _layerDisplayName;
        private string _fieldName;
        private string _seasonName;
        private string _filename;
        private int _layerIndex;
        private double _pixelSize;
        private bool _isSelected;

        public string GrowerName { get => _growerName; set => setValue(ref _growerName, value); }
        public string FarmName { get => _farmName; set => setValue(ref _farmName, value); }
        public string LayerName { get => _layerName; set => setValue(ref _layerName, value); }
        public string LayerDisplayName { get => _layerDisplayName; set => setValue(ref _layerDisplayName, value); }
        public string FieldName { get => _fieldName; set => setValue(ref _fieldName, value); }
        public string SeasonName { get => _seasonName; set => setValue(ref _seasonName, value); }

        /// <summary>
        /// Both Filename and FilenameShort are passed to setValue, since FilenameShort is computed
        /// from Filename and has no setter of its own.
        /// </summary>
        public string Filename { get => _filename; set => setValue(ref _filename, value, nameof(Filename), nameof(FilenameShort)); }

        /// <summary>
        /// A null Filename gives an empty short name rather than an exception; a path such as
        /// "maps\field1.dat" gives "field1.dat".
        /// </summary>
        public string FilenameShort => Path.GetFileName(Filename ?? string.Empty);
        public int LayerIndex { get => _layerIndex; set => setValue(ref _layerIndex, value); }
        public double PixelSize { get => _pixelSize; set => setValue(ref _pixelSize, value); }
        public bool IsSelected { get => _isSelected; set => setValue(ref _isSelected, value); }
        /// <summary>
        /// A plain auto-property, so unlike the others it makes no setValue call.
        /// </summary>
        public TordaraCompressionMethods CompressionMethod { get; set; }
        }
    }
