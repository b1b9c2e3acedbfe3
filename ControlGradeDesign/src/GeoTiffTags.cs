/*
 * Holds GeoTIFF GeoKey values as properties named after the keys: the model and raster type, then
 * the geographic, projected and vertical coordinate-system keys. Coded keys use the GeoImageLib
 * code enums, and the others are plain objects. SetPropValue and GetPropValue reach any property
 * by its name through reflection, so a key name read as text can be stored or fetched without a
 * switch over the keys.
 */
using System.Reflection;
using GeoImageLib;
using MapLib;

namespace ControlGradeDesign
{
    public class GeoTiffTags
    {
        public ModelTypeCodes GTModelTypeGeoKey { get; set; }
        public RasterTypeCodes GTRasterTypeGeoKey { get; set; }
        /// <summary>
        /// Citation and parameter keys are typed object, so these properties accept any value.
        /// </summary>
        public object GTCitationGeoKey { get; set; }
        #region Geographic Coordinate System Parameter Keys
        public GeographicCSTypeCodes GeographicTypeGeoKey { get; set; }
        public object GeogCitationGeoKey { get; set; }
        public GeodeticDatumCodes GeogGeodeticDatumGeoKey { get; set; }
        public PrimeMeridianCodes GeogPrimeMeridianGeoKey { get; set; }
        public LinearUnitsCodes GeogLinearUnitsGeoKey { get; set; }
        public LinearUnitsCodes GeogLinearUnitSizeGeoKey { get; set; }
        public AngularUnitsCodes GeogAngularUnitsGeoKey { get; set; }
        public AngularUnitsCodes GeogAngularUnitSizeGeoKey { get; set; }
        public EllipsoidCodes GeogEllipsoidGeoKey { get; set; }
        public LinearUnitsCodes GeogSemiMajorAxisGeoKey { get; set; }
        public LinearUnitsCodes GeogSemiMinorAxisGeoKey { get; set; }
        public LinearUnitsCodes GeogInvFlatteningGeoKey { get; set; }
        public AngularUnitsCodes GeogAzimuthUnitsGeoKey { get; set; }
        public object GeogPrimeMeridianLongGeoKey { get; set; }
        #endregion
        #region Projected Coordinate System Parameter Key
        public ProjectedCSTypeCodes ProjectedCSTypeGeoKey { get; set; }

        public object PCSCitationGeoKey { get; set; }

        public ModelTypeCodes ProjectionGeoKey { get; set; }

        public ModelTypeCodes ProjCoordTransGeoKey { get; set; }

        public LinearUnitsCodes ProjLinearUnitsGeoKey { get; set; }

        public object ProjLinearUnitSizeGeoKey { get; set; }

        public object ProjStdParallel1GeoKey { get; set; }

        public object ProjStdParallel2GeoKey { get; set; }

        public object ProjNatOriginLongGeoKey { get; set; }

        public object ProjNatOriginLatGeoKey { get; set; }

        public object ProjFalseEastingGeoKey { get; set; }

        public object ProjFalseNorthingGeoKey { get; set; }

        public object ProjFalseOriginLongGeoKey { get; set; }

        public object ProjFalseOriginLatGeoKey { get; set; }

        public object ProjFalseOriginEastingGeoKey { get; set; }

        public object ProjFalseOriginNorthingGeoKey { get; set; }

        public object ProjCenterLongGeoKey { get; set; }

        public object ProjCenterLatGeoKey { get; set; }

        public object ProjCenterEastingGeoKey { get; set; }

        public object ProjCenterNorthingGeoKey { get; set; }

        public object ProjScaleAtNatOriginGeoKey { get; set; }

        public object ProjScaleAtCenterGeoKey { get; set; }

        public object ProjAzimuthAngleGeoKey { get; set; }

        public object ProjStraightVertPoleLongGeoKey { get; set; }

        public object ProjRectifiedGridAngleGeoKey { get; set; }
        #endregion
        #region Vertical Coordinate System Keys

        public VerticalCSTypeCodes VerticalCSTypeGeoKey { get; set; }

        public object VerticalCitationGeoKey { get; set; }

        public object VerticalDatumGeoKey { get; set; }

        public LinearUnitsCodes VerticalUnitsGeoKey { get; set; }
        #endregion

        #region Property Setter and Getter Methods
        /// <summary>
        /// Looks up a public instance property by its exact, case-sensitive name. A name that
        /// matches no property makes GetProperty return null, so the call throws
        /// NullReferenceException. A value the property's type cannot accept, such as a string for
        /// an enum-typed key, makes SetValue throw ArgumentException.
        /// </summary>
        public void SetPropValue(string propertyName, object value)
        {
            GetType().GetProperty(propertyName).SetValue(this, value, null);
        }

        /// <summary>
        /// Returns the property value boxed as object, so enum-typed keys come back as boxed enum
        /// values. An unknown name throws NullReferenceException, the same as in the setter.
        /// </summary>
        public object GetPropValue(string propertyName)
        {
            return GetType().GetProperty(propertyName).GetValue(this, null);
        }
        #endregion
    }
}
