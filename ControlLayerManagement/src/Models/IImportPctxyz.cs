/*
 * Contract for importing shapes from a file path through ImportPctxyzShapes.
 */
namespace ControlLayerManagement.Models
{
    public interface IImportPctxyz
    {
        int ImportPctxyzShapes(string filePath);
    }
}
