/*
 * Defines an object tree that XmlSerializer maps to and from a field_level XML document. The root
 * holds an origin with a GPS offset and a transform, and a survey of benchmarks, survey points and
 * named section lines. It also holds a list of autoslope designs with pipe segment sizes, and a
 * revision number. Coordinate, altitude, depth and slope setters pass their input through
 * Math.Round with the decimal places in the ACC_ constants on field_level, so values read from XML
 * and values set in code are rounded alike. SectionLine stands apart as a plain holder that pairs
 * an id and a name with a list of XYZ points.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace TrimbleDotGpsLib.FieldLevelXml
{
    /// <summary>
    /// Root element field_level, in no namespace. The four children are written as child elements.
    /// Any child left null is left out on write, and a child element missing from the input stays
    /// null on read.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class field_level
    {

        private field_levelOrigin _originField;

        private field_levelSurvey _surveyField;

        private field_levelAutoslope_design[] _designsField;

        private field_levelRevision _revisionField;
        /// <summary>
        /// Decimal places given to Math.Round by the setters. Horizontal applies to x, y and
        /// optimal_to_outlet, vertical to z and alt, and slope to min_slope and the four depth
        /// values. Example: a horizontal value of 12.34567 is stored as 12.346 and a vertical one
        /// as 12.3457. Changing a constant changes the precision of every class here, including
        /// data read back from XML.
        /// </summary>
        public const int ACC_HORIZONTAL = 3;
        public const int ACC_VERTICAL = 4;
        public const int ACC_SLOPE = 4;

        public field_levelOrigin origin
        {
            get
            {
                return this._originField;
            }
            set
            {
                this._originField = value;
            }
        }

        public field_levelSurvey survey
        {
            get
            {
                return this._surveyField;
            }
            set
            {
                this._surveyField = value;
            }
        }

        /// <summary>
        /// Written as a designs element that wraps one autoslope_design element per entry; null
        /// entries are not written as nil elements.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("autoslope_design", IsNullable = false)]
        public field_levelAutoslope_design[] designs
        {
            get
            {
                return this._designsField;
            }
            set
            {
                this._designsField = value;
            }
        }

        public field_levelRevision revision
        {
            get
            {
                return this._revisionField;
            }
            set
            {
                this._revisionField = value;
            }
        }
    }

    /// <summary>
    /// lat, lon and alt are XML attributes of the origin element, while gps_offset and transform
    /// are child elements.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class field_levelOrigin
    {

        private field_levelOriginGps_offset _gps_offsetField;
        private field_levelOriginTransform _transformField;
        private double _latField;
        private double _lonField;
        private double _altField;


        public field_levelOriginGps_offset gps_offset
        {
            get
            {
                return this._gps_offsetField;
            }
            set
            {
                this._gps_offsetField = value;
            }
        }

        public field_levelOriginTransform transform
        {
            get
            {
                return this._transformField;
            }
            set
            {
                this._transformField = value;
            }
        }

        /// <summary>
        /// lat and lon keep full double precision; of the three attributes only alt is rounded.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public double lat
        {
            get
            {
                return this._latField;
            }
            set
            {
                this._latField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public double lon
        {
            get
            {
                return this._lonField;
            }
            set
            {
                this._lonField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public double alt
        {
            get
            {
                return this._altField;
            }
            set
            {
                // Because the rounding sits in the setter, an XML value of 101.123456 reads back
                // as 101.1235 and is written out that way on the next save.
                this._altField = Math.Round(value, field_level.ACC_VERTICAL);
            }
        }
    }

    /// <summary>
    /// Each coordinate is a child element; x and y keep ACC_HORIZONTAL places and z keeps
    /// ACC_VERTICAL places.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class field_levelOriginGps_offset
    {

        private double _xField;

        private double _yField;

        private double _zField;

        public double x
        {
            get
            {
                return this._xField;
            }
            set
            {
                this._xField = Math.Round(value, field_level.ACC_HORIZONTAL);
            }
        }

        public double y
        {
            get
            {
                return this._yField;
            }
            set
            {
                this._yField = Math.Round(value, field_level.ACC_HORIZONTAL);
            }
        }

        public double z
        {
            get
            {
                return this._zField;
            }
            set
            {
                this._zField = Math.Round(value, field_level.ACC_VERTICAL);
            }
        }
    }

    /// <summary>
    /// Holds the origin's transform as x, y and z child elements, rounded the same way as the GPS
    /// offset.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class field_levelOriginTransform
    {

        private double _xField;

        private double _yField;

        private double _zField;

        public double x
        {
            get
            {
                return this._xField;
            }
            set
            {
                this._xField = Math.Round(value, field_level.ACC_HORIZONTAL);
            }
        }

        public double y
        {
            get
            {
                return this._yField;
            }
            set
            {
                this._yField = Math.Round(value, field_level.ACC_HORIZONTAL);
            }
        }

        public double z
        {
            get
            {
                return this._zField;
            }
            set
            {
                this._zField = Math.Round(value, field_level.ACC_VERTICAL);
            }
        }
    }

    /// <summary>
    /// benchmarks and survey_points are each written as a wrapper element holding pt items, and
    /// section_lines wraps section_line items. Both pt lists use the same item name but map to
    /// different classes, since a benchmark pt also carries an id attribute.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class field_levelSurvey
    {

        private field_levelSurveyBenchmarkPT[] _benchmarksField;

        private field_levelSurveyPT[] _survey_pointsField;

        private field_levelSurveySection_line[] _section_linesField;

        [System.Xml.Serialization.XmlArrayItemAttribute("pt", IsNullable = false)]
        public field_levelSurveyBenchmarkPT[] benchmarks
        {
            get
            {
                return this._benchmarksField;
            }
            set
            {
                this._benchmarksField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("pt", IsNullable = false)]
        public field_levelSurveyPT[] survey_points
        {
            get
            {
                return this._survey_pointsField;
            }
            set
            {
                this._survey_pointsField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("section_line", IsNullable = false)]
        public field_levelSurveySection_line[] section_lines
        {
            get
            {
                return this._section_linesField;
            }
            set
            {
                this._section_linesField = value;
            }
        }
    }

    /// <summary>
    /// One plain survey point with rounded child elements; for example, assigning 5.00049 to x
    /// stores 5.0.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class field_levelSurveyPT
    {

        private double _xField;

        private double _yField;

        private double _zField;

        public double x
        {
            get
            {
                return this._xField;
            }
            set
            {
                this._xField = Math.Round(value, field_level.ACC_HORIZONTAL);
            }
        }

        public double y
        {
            get
            {
                return this._yField;
            }
            set
            {
                this._yField = Math.Round(value, field_level.ACC_HORIZONTAL);
            }
        }

        public double z
        {
            get
            {
                return this._zField;
            }
            set
            {
                this._zField = Math.Round(value, field_level.ACC_VERTICAL);
            }
        }
    }

    /// <summary>
    /// A named line whose points appear as repeated pt elements directly inside section_line, with
    /// no wrapper, because pt uses XmlElement rather than XmlArrayItem; id and name are attributes.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class field_levelSurveySection_line
    {

        private field_levelSurveySection_linePT[] _ptField;

        private string _idField;

        private string _nameField;

        [System.Xml.Serialization.XmlElementAttribute("pt")]
        public field_levelSurveySection_linePT[] pt
        {
            get
            {
                return this._ptField;
            }
            set
            {
                this._ptField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string id
        {
            get
            {
                return this._idField;
            }
            set
            {
                this._idField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name
        {
            get
            {
                return this._nameField;
            }
            set
            {
                this._nameField = value;
            }
        }
    }

    /// <summary>
    /// Like a survey point but with an id attribute; the id is kept as a plain string and is not
    /// checked for uniqueness.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class field_levelSurveyBenchmarkPT
    {

        private string _idField;

        private double _xField;

        private double _yField;

        private double _zField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string id
        {
            get
            {
                return this._idField;
            }
            set
            {
                this._idField = value;
            }
        }

        public double x
        {
            get
            {
                return this._xField;
            }
            set
            {
                this._xField = Math.Round(value, field_level.ACC_HORIZONTAL);
            }
        }

        public double y
        {
            get
            {
                return this._yField;
            }
            set
            {
                this._yField = Math.Round(value, field_level.ACC_HORIZONTAL);
            }
        }

        public double z
        {
            get
            {
                return this._zField;
            }
            set
            {
                this._zField = Math.Round(value, field_level.ACC_VERTICAL);
            }
        }
    }

    /// <summary>
    /// One point of a section line, rounded the same way as the other point classes.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class field_levelSurveySection_linePT
    {

        private double _xField;

        private double _yField;

        private double _zField;

        public double x
        {
            get
            {
                return this._xField;
            }
            set
            {
                this._xField = Math.Round(value, field_level.ACC_HORIZONTAL);
            }
        }

        public double y
        {
            get
            {
                return this._yField;
            }
            set
            {
                this._yField = Math.Round(value, field_level.ACC_HORIZONTAL);
            }
        }

        public double z
        {
            get
            {
                return this._zField;
            }
            set
            {
                this._zField = Math.Round(value, field_level.ACC_VERTICAL);
            }
        }
    }

    /// <summary>
    /// Settings for one autoslope design, linked to a section line only by the string in its
    /// section_line attribute. All other members are child elements.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class field_levelAutoslope_design
    {

        private double _min_slopeField;

        private double _min_depthField;

        private double _max_depthField;

        private double _optimal_depthField;

        private double _outlet_depthField;

        private double _optimal_to_outletField;

        private byte _filter_levelField;

        private bool _last_pt_outletField;

        private string _pipe_typeField;

        private field_levelAutoslope_designSegment[] _pipe_sizesField;

        private string _section_lineField;

        /// <summary>
        /// min_slope and the four depths (min, max, optimal, outlet) round to ACC_SLOPE places, for
        /// example 0.123456 becomes 0.1235. optimal_to_outlet rounds to ACC_HORIZONTAL places
        /// instead.
        /// </summary>
        public double min_slope
        {
            get
            {
                return this._min_slopeField;
            }
            set
            {
                this._min_slopeField = Math.Round(value, field_level.ACC_SLOPE);
            }
        }

        public double min_depth
        {
            get
            {
                return this._min_depthField;
            }
            set
            {
                this._min_depthField = Math.Round(value, field_level.ACC_SLOPE);
            }
        }

        public double max_depth
        {
            get
            {
                return this._max_depthField;
            }
            set
            {
                this._max_depthField = Math.Round(value, field_level.ACC_SLOPE);
            }
        }

        public double optimal_depth
        {
            get
            {
                return this._optimal_depthField;
            }
            set
            {
                this._optimal_depthField = Math.Round(value, field_level.ACC_SLOPE);
            }
        }

        public double outlet_depth
        {
            get
            {
                return this._outlet_depthField;
            }
            set
            {
                this._outlet_depthField = Math.Round(value, field_level.ACC_SLOPE);
            }
        }

        public double optimal_to_outlet
        {
            get
            {
                return this._optimal_to_outletField;
            }
            set
            {
                this._optimal_to_outletField = Math.Round(value, field_level.ACC_HORIZONTAL);
            }
        }

        /// <summary>
        /// Stored as a byte, so the XML value has to lie within 0 to 255 or deserialization fails.
        /// </summary>
        public byte filter_level
        {
            get
            {
                return this._filter_levelField;
            }
            set
            {
                this._filter_levelField = value;
            }
        }

        public bool last_pt_outlet
        {
            get
            {
                return this._last_pt_outletField;
            }
            set
            {
                this._last_pt_outletField = value;
            }
        }

        public string pipe_type
        {
            get
            {
                return this._pipe_typeField;
            }
            set
            {
                this._pipe_typeField = value;
            }
        }

        /// <summary>
        /// Written as a pipe_sizes element that wraps segment items, each with an optional end
        /// attribute and its size as text.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("segment", IsNullable = false)]
        public field_levelAutoslope_designSegment[] pipe_sizes
        {
            get
            {
                return this._pipe_sizesField;
            }
            set
            {
                this._pipe_sizesField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string section_line
        {
            get
            {
                return this._section_lineField;
            }
            set
            {
                this._section_lineField = value;
            }
        }
    }

    /// <summary>
    /// One pipe size entry: the element's text is Value, and end is an optional attribute.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class field_levelAutoslope_designSegment
    {

        /// <summary>
        /// end is an unsigned 16-bit attribute, so only values from 0 to 65535 can be held.
        /// </summary>
        private ushort _endField;

        private bool _endFieldSpecified;

        private double _valueField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ushort end
        {
            get
            {
                return this._endField;
            }
            set
            {
                this._endField = value;
            }
        }

        /// <summary>
        /// XmlSerializer pairs this flag with end. end is written only while the flag is true, and
        /// reading sets it true when the end attribute is present. Setting end alone therefore
        /// leaves the attribute out of the output.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool endSpecified
        {
            get
            {
                return this._endFieldSpecified;
            }
            set
            {
                this._endFieldSpecified = value;
            }
        }

        /// <summary>
        /// The element text itself, parsed as a double and not rounded. A segment with end
        /// attribute 12 and text 0.15 gives end 12, endSpecified true and Value 0.15.
        /// </summary>
        [System.Xml.Serialization.XmlTextAttribute()]
        public double Value
        {
            get
            {
                return this._valueField;
            }
            set
            {
                this._valueField = value;
            }
        }
    }

    /// <summary>
    /// Revision number held as element text, a byte from 0 to 255, with a changed attribute beside
    /// it.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class field_levelRevision
    {

        private bool _changedField;

        private byte _valueField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool changed
        {
            get
            {
                return this._changedField;
            }
            set
            {
                this._changedField = value;
            }
        }

        [System.Xml.Serialization.XmlTextAttribute()]
        public byte Value
        {
            get
            {
                return this._valueField;
            }
            set
            {
                this._valueField = value;
            }
        }
    }

    /// <summary>
    /// Plain holder of a section line as an id, a name and a list of XYZ points. The constructor
    /// stores the given list reference without copying or rounding, so later changes to that list
    /// show through Line.
    /// </summary>
    public class SectionLine
    {
        public SectionLine(string id, string name, List<CommonLib.HelperCode.XYZPoint> line)
        {
            this.Id = id;
            this.Name = name;
            this.Line = line;
        }

        public String Id { get; set; }
        public String Name { get; set; }
        public List<CommonLib.HelperCode.XYZPoint> Line { get; set; }
    }
}
