namespace MapLib
    {
    using System.Collections.Concurrent;
    using System.ComponentModel;


    /// <summary>
    /// The different drawing producing methods for the drain creation.
    /// </summary>
    public enum DrainCreateMethod
        {
        /// <summary>
        /// Use the entire dataset, based on profile's Ymax, Ymin, Xmax, and Xmin.
        /// </summary>
        [Description("Best fit")]
        BestFit = 1,

        /// <summary>
        /// Use the entire range of the actual data, which is the start and end data positions.
        /// </summary>
        [Description("Linear Fit")]
        Linear = 2,

        /// <summary>
        /// Use the entire range of the actual data, which is the start and end data positions
        /// but use the max depth on the remainder of the drawing.
        /// </summary>
        [Description("Multi Fit")]
        MultiFit = 3,

        /// <summary>
        /// Manual plot height setting using DepthFromSurface property.
        /// </summary>
        [Description("Optimum Depth")]
        OptimumDepth = 4,

        /// <summary>
        /// Manually add drain points to any  location with a specified drain height.
        /// </summary>
        Manual = 10,
        }
    }
