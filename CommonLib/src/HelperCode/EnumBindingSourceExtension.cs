/*
 * XAML markup extension that supplies every value of an enum type, for example as an ItemsSource.
 * For a nullable enum it returns an array one longer, with slot 0 left at the enum's zero value.
 */
using System;
using System.Windows.Markup;

namespace CommonLib.HelperCode
{
    public class EnumBindingSourceExtension : MarkupExtension
    {
        public EnumBindingSourceExtension() { }

        public EnumBindingSourceExtension(Type enumType)
        {
            EnumType = enumType;
        }

        public Type EnumType
        {
            get { return this._enumType; }
            set
            {
                // Assigning the same type is ignored; null is accepted here, but ProvideValue
                // throws for it.
                if (value != this._enumType)
                {
                    if (null != value)
                    {
                        Type enumType = Nullable.GetUnderlyingType(value) ?? value;
                        if (!enumType.IsEnum)
                            throw new ArgumentException("Type must be for an Enum.");
                    }

                    this._enumType = value;
                }
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (null == this._enumType)
                throw new InvalidOperationException("The EnumType must be specified.");

            Type actualEnumType = Nullable.GetUnderlyingType(this._enumType) ?? this._enumType;
            Array enumValues = Enum.GetValues(actualEnumType);

            if (actualEnumType == this._enumType)
                return enumValues;

            // Example: a nullable enum with three members yields four elements, with the members
            // copied into slots 1 to 3.
            Array tempArray = Array.CreateInstance(actualEnumType, enumValues.Length + 1);
            enumValues.CopyTo(tempArray, 1);
            return tempArray;
        }

        private Type _enumType;
    }
}
