/*
 * Lists which kind of map object a surface transform selection targets.
 */
namespace ControlTransformSurface
{
	public enum SelectionMode
	{
		None,
		Boundary,
		Region,
		RegionPart,
	}
}
