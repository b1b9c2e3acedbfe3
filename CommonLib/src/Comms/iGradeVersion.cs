using CommonLib.HelperCode;

using System.ComponentModel;
using System.Xml.Serialization;

namespace CommonLib.Comms {
	/// <summary>
	/// version of the iGradeBox (external RS232 hardware) in use.
	/// THIS IS NOT THE FIRMWARE VERSION!!!
	/// </summary>
	[TypeConverter(typeof(EnumDescriptionTypeConverter))]
	public enum iGradeVersion : uint {
		//just automatically pick the right value...
		[Description("Auto-Detect")]
		Auto = 000u,

		[Description("Non-iGrade")]
		ThirdParty = 10u,

		[Description("iGrade UCC1")]
		[XmlEnum(Name = "IGrade1")]
		iGrade1 = 100u,

		[Description("iGrade UCC2")]
		[XmlEnum(Name = "IGrade2")]
		iGrade2 = 200u,
	}
}
