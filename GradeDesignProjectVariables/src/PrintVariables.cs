/*
 * Holds the title-block and legend settings for a printed grade design, raising change
 * notifications through the inherited setValue helper so bound views update. The constructor fills
 * the text fields with placeholder labels and the default address. Fields marked XmlIgnore
 * (elevation ranges, colour bar bitmap, legend elevations, the index toggle and the derived logo
 * name) are left out when XmlSerializer saves or loads the object, so they must be rebuilt at run
 * time. ElevationRangeIndex pairs one elevation band with a fixed RGB colour and a ready-made
 * brush for drawing it.
 */
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace GradeDesignProjectVariables
{
  public class PrintVariables : CommonLib.HelperCode.NotifyPropertyChanged
  {
    private const string DEFAULTADDRESS = "Unit 1, 10 Sample Street\nExampletown, QLD Australia\nPHONE +61 400 000 000";

    /// <summary>
    /// LogoFilename and FreeText fields are not set here, so they start as null until assigned or
    /// deserialized.
    /// </summary>
    public PrintVariables()
    {
      _client = "Client";
      _project = "Project";
      _description = "Description";
      _surveyedBy = "Surveyor";
      _designedBy = "Designer";
      _checkedBy = "Checker";
      _logoText = DEFAULTADDRESS;
    }

    private string _client;
    public string Client
    {
      get => _client;
      set => setValue(ref _client, value);
    }

    private string _project;
    public string Project
    {
      get => _project;
      set => setValue(ref _project, value);
    }

    private string _surveyedBy;
    public string SurveyedBy
    {
      get => _surveyedBy;
      set => setValue(ref _surveyedBy, value);
    }

    private string _designedBy;
    public string DesignedBy
    {
      get => _designedBy;
      set => setValue(ref _designedBy, value);
    }
    
    private string _checkedBy;
    public string CheckedBy
    {
      get => _checkedBy;
      set => setValue(ref _checkedBy, value);
    }


    private string _description;
    public string Description
    {
      get => _description;
      set => setValue(ref _description, value);
    }

    private string _logoFilename;

    public string LogoFilename
    {
      get => _logoFilename;
      // Both property names are passed because LogoNameToDisplay is computed from this field and
      // has no setter of its own.
      set => setValue(ref _logoFilename, value, "LogoFilename", "LogoNameToDisplay");
    }

    [XmlIgnore]
    public string LogoNameToDisplay
    {
      // A null, empty or whitespace filename shows "<default>"; otherwise only the bare name
      // shows, so "C:\logos\acme.png" displays as "acme".
      get {
        if (string.IsNullOrWhiteSpace(LogoFilename))
          return "<default>";
        return Path.GetFileNameWithoutExtension(LogoFilename);
      }
    }



    private string _logoText;
    public string LogoText
    {
      get => _logoText;
      set
      {
        // One particular fixed address string is swapped for DEFAULTADDRESS before storing, so
        // that exact text is never kept as the logo text.
        if (value == "200 Demo Road\nSampleville, QLD Australia\nPHONE +61 400000001")
          value = DEFAULTADDRESS;
        setValue(ref _logoText, value);
      }
    }

    private string _freeText;
    public string FreeText
    {
      get => _freeText;
      set => setValue(ref _freeText, value);
    }

    private string _freeText2;
    public string FreeText2
    {
      get => _freeText2;
      set => setValue(ref _freeText2, value);
    }

    private List<ElevationRangeIndex> _elevationRanges;
    [XmlIgnore]
    public List<ElevationRangeIndex> ElevationRanges
    {
      get => _elevationRanges;
      set => setValue(ref _elevationRanges, value);
    }

    private bool _showColorRangeIndex;
    [XmlIgnore]
    public bool ShowColorRangeIndex
    {
      get => _showColorRangeIndex;
      set => setValue(ref _showColorRangeIndex, value);
    }

    /// <summary>
    /// The backing field spelling differs from the property name, but only the public property is
    /// serialized.
    /// </summary>
    private bool _useDiscreateColor;
    public bool UseDiscreteColor
    {
      get => _useDiscreateColor;
      set => setValue(ref _useDiscreateColor, value);
    }

    private WriteableBitmap _colorBarImage;
    [XmlIgnore]
    public WriteableBitmap ColorBarImage
    {
      get => _colorBarImage;
      set => setValue(ref _colorBarImage, value);
    }

    private List<double> _elevations;
    [XmlIgnore]
    public List<double> ElevationsForLegend
    {
      get => _elevations;
      set => setValue(ref _elevations, value);
    }
  }

  public class ElevationRangeIndex
  {
    /// <summary>
    /// Colour channels are kept as ints, while the brush uses bytes.
    /// </summary>
    public ElevationRangeIndex(double min, double max, int red, int green, int blue)
    {
      MinElevation = min;
      MaxElevation = max;
      Red = red;
      Green = green;
      Blue = blue;
      // The int-to-byte casts keep only the low eight bits under the default unchecked context, so
      // 300 becomes 44. The brush is built once, and later changes to Red, Green or Blue do not
      // update RectangleColor.
      RectangleColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, (byte)Red, (byte)Green, (byte)Blue));
    }

    public double MinElevation { get; set; }
    public double MaxElevation { get; set; }
    public System.Windows.Media.SolidColorBrush RectangleColor { get; set; }
    public int Red { get; set; }
    public int Green { get; set; }
    public int Blue { get; set; }
  }
}
