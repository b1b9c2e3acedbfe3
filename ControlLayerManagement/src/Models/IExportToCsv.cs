/*
 * Layers that implement this yield CSV lines for a given coordinate mode and projection, with
 * optional delimiter, headers and number culture.
 */
using System.Collections.Generic;
using DotSpatial.Projections;

namespace ControlLayerManagement.Models
{
    public interface IExportToCsv
    {
        IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',',
            bool includeHeaders = true, bool useCultureInvariantNumbers = false);
    }
}
