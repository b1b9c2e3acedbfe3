/*
 * Chooses a page's layout as either portrait or landscape orientation.
 */
namespace ControlGradeDesign {
  public enum PageOrientation {
    Portrait,
    Landscape
  }
}
