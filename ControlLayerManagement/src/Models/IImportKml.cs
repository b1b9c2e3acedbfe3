/*
 * Contract for importing shapes from SharpKml elements, returning an int.
 */
using System.Collections.Generic;
using SharpKml.Dom;

namespace ControlLayerManagement.Models
{
    public interface IImportKml 
    {
        int ImportShapes(IEnumerable<Element> elements);
    }
}
