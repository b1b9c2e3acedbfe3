/*
 * Holds one named value together with its declared type. The constructor sets all three
 * properties, and they stay writable afterwards.
 */
using System;

namespace ControlGradeDesign.HelperCode
{
    public class FeatureAttribute
    {
        public FeatureAttribute(string name, Type type, object value)
        {
            Name = name;
            Type = type;
            Value = value;
        }
        public string Name { get; set; }
        public Type Type { get; set; }
        public object Value { get; set; }
    }
}
