/*
 * Contract for importing shapes from netDxf entity objects, returning an int.
 */
using System.Collections.Generic;
using netDxf.Entities;

namespace ControlLayerManagement.Models
{
    public interface IImportDxf
    {
        int ImportShapes(IEnumerable<EntityObject> elements);
    }
}
