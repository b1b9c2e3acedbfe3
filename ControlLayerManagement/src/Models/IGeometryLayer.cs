/*
 * Editing contract for vertex-based geometry: vertices are inserted, added, moved or deleted by
 * index, and each call reports success. The whole geometry can be saved and restored as a
 * GeometryState, checked for validity, and carries UtmZone and UtmNs values.
 */
using System.Windows;
using CommonLib.HelperCode;

namespace ControlLayerManagement.Models
{
    public interface IGeometryLayer
    {
        bool InsertVertex(int insertAfter, int insertBefore, Point point);
        bool AddVertex(Point coordinatesUtm, int feature);
        bool MoveVertex(int vertex, int feature, Point coordinatesUtm);
        bool DeleteVertex(int index);
        GeometryState GetGeometryState();
        void ApplyGeometryState(GeometryState state);
        GeometryValidityErrors IsGeometryValid();
        Point GetVertex(int vertex);

        int VertexCount { get; }

        int UtmZone { get; set; }
        
        string UtmNs { get; set; }
    }
}
