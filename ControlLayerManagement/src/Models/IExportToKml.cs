/*
 * Builds a KML folder numbered from startId and returns its styles separately.
 */
using System.Collections.Generic;
using SharpKml.Dom;

namespace ControlLayerManagement.Models
{
    public interface IExportToKml 
    {
        Folder GetKmlFeatures(int startId, out List<Style> styles);
    }
}
