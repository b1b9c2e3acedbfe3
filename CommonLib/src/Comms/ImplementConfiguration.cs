/*
 * Receiver and implement layouts with values 1, 20, 21 and 30. EnumDescriptionTypeConverter shows
 * them by their Description labels.
 */
using CommonLib.HelperCode;
using System.ComponentModel;
using System.Xml.Serialization;

namespace CommonLib.Comms {
	[TypeConverter(typeof(EnumDescriptionTypeConverter))]
	public enum ImplementConfiguration : uint {
		[Description("Single")] Single = 1,
		/// <summary>
		/// XmlSerializer reads and writes this member as "Inline", not as Inline2.
		/// </summary>
		[Description("Dual implements")] [XmlEnum(Name = "Inline")] Inline2 = 20,
		[Description("Two receivers on one implement")] Parallel = 21,
		[Description("Triple implements")] Inline3 = 30
	}
}
