using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace MapLib
{
    /// <summary>
    /// The project form of the first file version, which kept its designs as Regions. It is read
    /// only to be copied into the current form.
    /// </summary>
    [Serializable, XmlRoot("LorvaLioProjectVariables")]
    public class LorvaLioProjectVariables : LorvaLioProjectVariablesV2_JustWhatsSerialised
    {
        public List<Region> Regions { get; set; } = new List<Region>();

        /// <summary>
        /// The drains as text: each drain's points as XYZPointsToString, drains separated by '|'.
        /// </summary>
        public static string DrainsToString(IEnumerable<DrainLine> drains)
        {
            return drains == null ? string.Empty : string.Join("|", drains.Select(d => d.Points.XYZPointsToString()));
        }
    }

    internal static class PropertyCopyExtensions
    {
        /// <summary>
        /// Copies every public property that is written to XML (not XmlIgnore) from source to the
        /// property of the same name on target, where target can take the value.
        /// </summary>
        internal static void CopyPropertiesTo<TSource, TTarget>(this TSource source, TTarget target)
        {
            foreach (var property in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0 || property.IsDefined(typeof(XmlIgnoreAttribute), true))
                {
                    continue;
                }
                var targetProperty = target.GetType().GetProperty(property.Name, BindingFlags.Public | BindingFlags.Instance);
                if (targetProperty == null || !targetProperty.CanWrite || targetProperty.GetSetMethod() == null
                    || targetProperty.IsDefined(typeof(XmlIgnoreAttribute), true)
                    || !targetProperty.PropertyType.IsAssignableFrom(property.PropertyType))
                {
                    continue;
                }
                targetProperty.SetValue(target, property.GetValue(source));
            }
        }
    }
}
