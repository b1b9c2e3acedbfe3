/*
 * Holds one texture's display settings in public fields, starting fully opaque with no bitmap,
 * drawing or source, not applied.
 */
using System;

using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ControlGradeDesign
{
  //
  // Class TextureInfo
  //

    public class TextureInfo
    {
	    public double Opacity = 1.0;
	    public BitmapSource Bitmap = null;
	    public Drawing Drawing = null;
	    public ThreeD.Extent3d Extent;
	    public Object Source = null;
	    public bool IsApplied = false;
	    public bool CoversGrid = false;
    }
}
