/*
 * Exposes this assembly and the actions namespace as static values.
 */
using System.Reflection;

namespace ControlGradeDesign.Actions
{
	public static class Info
	{
		public static Assembly Assembly => Assembly.GetExecutingAssembly();
		public static string Namespace => "ControlGradeDesign.Actions";
	}
}
