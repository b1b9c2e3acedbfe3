/*
 * Selects a map extent: the current view, the full extent, or a scale.
 */
namespace ControlGradeDesign {
  public enum MapExtentMode {
    ViewExtent,
    FullExtent,
    Scale
  }
}
