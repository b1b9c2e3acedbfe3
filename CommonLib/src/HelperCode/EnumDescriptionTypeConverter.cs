/*
 * Converts enum values to display strings when the destination is string, and passes every other
 * conversion to EnumConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace CommonLib.HelperCode
{
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type type)
            : base(type)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                // Boxed enums go through the Description extension. Other non-null values are
                // looked up as a field named by their ToString, using a non-empty
                // DescriptionAttribute if present and otherwise that name.
                if (value is Enum)
                {
                    return ((Enum)value).Description();
                }
                else if (value != null)
                {
                    FieldInfo fi = value.GetType().GetField(value.ToString());
                    if (fi != null)
                    {
                        var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
                        return ((attributes.Length > 0) && (!String.IsNullOrEmpty(attributes[0].Description))) ? attributes[0].Description : value.ToString();
                    }
                }
                // Null, or a value with no matching field, becomes an empty string.
                return string.Empty;

            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
