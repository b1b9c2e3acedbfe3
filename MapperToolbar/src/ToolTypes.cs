/*
 * Lists each map tool that a toolbar click can report to subscribers.
 */
namespace MapperToolbar
{
	public enum ToolTypes {Arrow, Hand, Magnifier, MagnifierMinus, Expand, Crosshairs, FileCapture, GoogleEarth,
        ToggleLayers, SelectPoints, Ruler, Rotate };
}
