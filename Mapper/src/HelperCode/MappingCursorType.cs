/*
 * Enumerates the cursor modes of the map view: zoom, pan and object dragging, inspection by point,
 * pass, heading, box, circle, area, freehand area and magic wand (most with Plus and Minus
 * variants), boundary drawing, point picking, and painting, measuring and cross tools.
 */
namespace Mapper.HelperCode
{
    public enum MappingCursorType
    {
        Default,
        Magnifier,
        MagnifierMinus,
        Pan,
        DragObject,
        InspectPoint,
        InspectPass,
        InspectHeading,
        InspectBox,
        InspectBoxPlus,
        InspectBoxMinus,
        InspectCircle,
        InspectCirclePlus,
        InspectCircleMinus,
        InspectArea,
        InspectAreaPlus,
        InspectAreaMinus,
        InspectAreaFreehand,
        InspectAreaFreehandPlus,
        InspectAreaFreehandMinus,
        InspectAreaMagicWand,
        InspectAreaMagicWandPlus,
        InspectAreaMagicWandMinus,
        InspectAreaOutside,
        DrawBoundary,
        PickPoint,
        Pencil,
        ScrollAll,
        SizeAll,
        EyeDropper,
        PaintBrush,
        PaintBucket,
        Ruler,
        SlopeCross,
        SlopeCrossPlus,
        SlopeCrossMinus,
        NoCross,
        DrainCross,
        Cross,
        CrossA,
        CrossR
    }
}
