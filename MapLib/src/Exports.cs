/*
 * Declares two export contracts, one returning linework paths and one returning labelled point
 * markers, each with a UTM zone and UtmNs; only the marker contract lets callers set them.
 */
namespace MapLib
{
    using System.Collections.Generic;

    using System.ComponentModel.DataAnnotations;
    using NGettext.Wpf;
    using ControlOverlays.Models;

    using Newtonsoft.Json.Linq;


    public interface IExportAsLinework
        {
        IEnumerable<LineworkPath> ExportAsLinework();

        int UtmZone { get; }

        string UtmNs { get; }
        }

    public interface IExportAsMarkers
        {
        IEnumerable<PointLabel> ExportMarkers();

        int UtmZone { get; set; }

        string UtmNs { get; set; }
        }
    }
