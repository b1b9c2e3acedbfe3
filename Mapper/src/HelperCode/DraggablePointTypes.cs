/*
 * Lists the shapes a draggable point can be drawn as.
 */
namespace Mapper.HelperCode
{
    public enum DraggablePointTypes
    {
        Circle,
        Square,
        Triangle,
        Cross,
        Custom
    }
}
