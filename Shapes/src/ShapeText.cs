/*
 * Stores a text label placed at a point and lazily builds WPF FormattedText and its outline
 * geometry from the text, typeface and size. Setting Text, Size or Typeface drops both cached
 * objects, and rebuilding the FormattedText also drops the geometry, so the next geometry read
 * uses the current text. The bounding box is a zero-size rectangle at Location.
 */
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
	//**
	//** Class ShapeText.cs
	//**
	//** Methods and data members to store and describe a Text
	//**
	public class ShapeText : Shape
	{
		private string _text = string.Empty;
		private Typeface _typeface = _defaultTypeface;
		private double _size = 12; // DEFAULT_FONT_SIZE
		private const double DEFAULT_FONT_SIZE = 12;
		public string Name = string.Empty;
		Rect _boundingBox = Rect.Empty;
		public Point Location;
	  public Color TextColor;
	  public double TextAngle;
	  public double Offset;
	  public double OffsetAngle;
		private FormattedText _formattedText = null;
		private System.Windows.Media.Geometry _geometry = null;

	  public ShapeText( Point location, string text, Color textColor, string name) 
      : this(location, text, textColor, name, 0, DEFAULT_FONT_SIZE, _defaultTypeface)
		{ }

		public ShapeText(Point location, string text, Color textColor, string name = null, double textSize = DEFAULT_FONT_SIZE) 
      : this(location, text, textColor, name, 0, textSize, _defaultTypeface)
		{ }

		//** Constructor for a Text Shape
		//**
		//** Constructs a ShapeText shape with location, text, color
		//** and name specified. The offset angle is set 90 degrees
    //** past the text angle. Typeface and size are set as well.
    //**
    public ShapeText(Point location, string text, Color textColor,
                     string name, double angle, double size, Typeface typeface)
		{
			Location = location;
			Text = text;
			Name = name;
		  TextColor = textColor;
      TextAngle = angle;
      OffsetAngle = angle + 90;

		  Size = size;
		  Typeface = typeface;
		}

	  public FormattedText FormattedText
	  {
	    get
	    {
	      if (_formattedText == null)
	      {
	        // Built with a fixed black brush and left-to-right flow; TextColor, TextAngle and the
	        // offsets play no part in it.
	        _formattedText = new FormattedText
	          (
	            Text,
	            System.Globalization.CultureInfo.CurrentCulture,
	            FlowDirection.LeftToRight,
	            Typeface,
	            Size,
	            System.Windows.Media.Brushes.Black
	          );
	        // A new FormattedText makes any geometry built from the previous one stale.
	        _geometry = null;
	      }
	      return _formattedText;
	    }
	  }

	  public System.Windows.Media.Geometry Geometry
	  {
	    get
	    {
	      if (_geometry == null)
	      {
	        // The outline is built with its origin at (0,0), so it is not placed at Location.
	        _geometry = FormattedText.BuildGeometry(new Point(0,0));
	      }
	      return _geometry;
	    }
	  }

    public override Rect BoundingBox
    {
      get
      {
        // Location is a public field with no setter to clear the cache, so each read compares it
        // with the cached box; a moved Location yields a new box and raises the bounds event.
        if( _boundingBox == Rect.Empty || _boundingBox.Location != Location )
        {
          _boundingBox = new Rect(Location.X,Location.Y,0,0);
          RaiseBoundsChanged();
        }
        return _boundingBox;
      }
    }
		public string Text
		{
			get
			{
				return _text;
			}
			set
			{
				// The equality test runs before null is turned into empty text, so assigning null
				// to empty text still clears both caches.
				if (_text == value)
				{
					return;
				}
				_text = value ?? string.Empty;
				_formattedText = null;
				_geometry = null;
			}
		}

		public Typeface Typeface
		{
			get
			{
				return _typeface;
			}
			set
			{
				_typeface = value;
				_formattedText = null;
				_geometry = null;

			}
		}

		public double Size
		{
			get
			{
				return _size;
			}
			set
			{
				if (_size == value)
				{
					return;
				}
				_size = value;
				_formattedText = null;
				_geometry = null;
			}
		}

		/// <summary>
		/// Static and shared, so it is initialized before any instance exists and the _typeface
		/// field initializer and the chained constructors can read it.
		/// </summary>
		static readonly Typeface _defaultTypeface = new Typeface("Arial");


	}
}
