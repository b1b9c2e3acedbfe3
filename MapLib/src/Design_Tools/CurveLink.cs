namespace MapLib.Design_Tools
    {

    using JsonSubTypes;

    using Newtonsoft.Json;

    using Shapes2DHelper;

    /// <summary>
    /// defines a curve type as be used by LinearWork curves.
    /// </summary>
    public enum CurveLink
        {
        /// <summary>
        /// a smooth bezier curve.
        /// </summary>
        Smooth,

        /// <summary>
        /// a sharp corner.
        /// </summary>
        Corner,

        /// <summary>
        /// a smooth bezier curve whose handles either side are kept mirrored.
        /// </summary>
        Symmetric,
        }
    }
