using System;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Mapper;

namespace ControlGradeDesign
{
    /// <summary>
    /// Document viewer of the print window: page size and margins come from the default printer,
    /// and the map on the first page is set to the extent the print settings ask for.
    /// </summary>
    public class CustomDocumentViewer : DocumentViewer
    {
        public MapPrintSettings PrintSettings { get; set; }

        /// <summary>
        /// Paper size of the default printer's default ticket, in 1/96 inch. Throws
        /// PrintQueueException when the printer cannot be asked.
        /// </summary>
        public static Size PageSize
        {
            get
            {
                using (var queue = LocalPrintServer.GetDefaultPrintQueue())
                {
                    var media = queue.DefaultPrintTicket.PageMediaSize;
                    return new Size(media?.Width ?? 816, media?.Height ?? 1056);
                }
            }
        }

        /// <summary>
        /// Widens the given margins to the default printer's unprintable edges where these are
        /// larger.
        /// </summary>
        public static Thickness AdjustMargins(Thickness margins)
        {
            using (var queue = LocalPrintServer.GetDefaultPrintQueue())
            {
                var area = queue.GetPrintCapabilities(queue.DefaultPrintTicket).PageImageableArea;
                if (area == null)
                {
                    return margins;
                }
                var page = PageSize;
                return new Thickness(
                    Math.Max(margins.Left, area.OriginWidth),
                    Math.Max(margins.Top, area.OriginHeight),
                    Math.Max(margins.Right, page.Width - area.OriginWidth - area.ExtentWidth),
                    Math.Max(margins.Bottom, page.Height - area.OriginHeight - area.ExtentHeight));
            }
        }

        /// <summary>
        /// Sets the view of the map on the first page: the view the map had when printing started,
        /// the full extent, or the full extent scaled.
        /// </summary>
        public void AdjustMapExtent(FixedDocument document)
        {
            if (PrintSettings == null || document == null || document.Pages.Count == 0)
            {
                return;
            }
            var mapControl = MapPrintWindow.FindMapControl(document.Pages[0].Child);
            if (mapControl == null)
            {
                return;
            }
            switch (PrintSettings.MapExtentMode)
            {
                case MapExtentMode.ViewExtent:
                    if (!PrintSettings.SourceViewExtent.IsEmpty)
                    {
                        mapControl.ViewCoordinatesReal = PrintSettings.SourceViewExtent;
                    }
                    break;
                case MapExtentMode.FullExtent:
                    mapControl.ZoomToFullExtent(true);
                    break;
                case MapExtentMode.Scale:
                    mapControl.ZoomToScaledExtent(PrintSettings.Scale);
                    break;
            }
        }
    }
}
