using System;
using System.IO;
using System.Reflection;

namespace CommonLib.HelperCode
{
    public sealed class AssemblyInfoHelper
    {
        /// <summary>
        /// The private constructor leaves Instance as the only object of this type; the accessors
        /// themselves are static and do not need it.
        /// </summary>
        private AssemblyInfoHelper()
        { }

        public static AssemblyInfoHelper Instance { get; } = new AssemblyInfoHelper();

        #region Assembly Attribute Accessors
        public static string AssemblyProduct
        {
            get
            {
                // GetCustomAttributes with inherit set to false returns only attributes declared
                // on the assembly, and the first one found is used.
                Object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (attributes.Length == 0)
                {
                    return String.Empty;
                }
                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        /// <summary>
        /// Returns an empty string, not null, when the assembly declares no product attribute, so
        /// callers can display the result directly.
        /// </summary>
        public static string AssemblyProductRemote(Assembly assembly)
        {
            Object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            if (attributes.Length == 0)
            {
                return String.Empty;
            }
            return ((AssemblyProductAttribute)attributes[0]).Product;
        }

        public static string AssemblyTitle
        {
            get
            {
                Object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    if (titleAttribute.Title.Length > 0)
                    {
                        return titleAttribute.Title;
                    }
                }
                // CodeBase is a file URI, so taking its name without extension turns a path ending
                // in 'Tools.dll' into 'Tools'. An empty Title attribute also reaches this
                // fallback.
                return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        public static string AssemblyTitleRemote(Assembly assembly)
        {
            Object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
            if (attributes.Length > 0)
            {
                AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                if (titleAttribute.Title.Length > 0)
                {
                    return titleAttribute.Title;
                }
            }
            // Same fallback as AssemblyTitle: an absent or empty Title attribute gives the
            // supplied assembly's file name without its extension.
            return Path.GetFileNameWithoutExtension(assembly.CodeBase);
        }

        /// <summary>
        /// Reads the version from the assembly name, not from a file or informational version
        /// attribute, and prints it in dotted form.
        /// </summary>
        public static string AssemblyVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();


        public static string AssemblyVersionRemote(Assembly assembly)
        {
            // A null assembly is rejected with ArgumentNullException before GetName is called.
            if (assembly == null) throw new ArgumentNullException("assembly");

            return assembly.GetName().Version.ToString();
        }

        public static string AssemblyDescription
        {
            get
            {
                Object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                if (attributes.Length == 0)
                {
                    return String.Empty;
                }
                return ((AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }

        public static string AssemblyDescriptionRemote(Assembly assembly)
        {
            Object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
            if (attributes.Length == 0)
            {
                return String.Empty;
            }
            return ((AssemblyDescriptionAttribute)attributes[0]).Description;
        }

        public static string AssemblyCopyright
        {
            get
            {
                Object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                if (attributes.Length == 0)
                {
                    return String.Empty;
                }
                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        public static string AssemblyCopyrightRemote(Assembly assembly)
        {
            Object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            if (attributes.Length == 0)
            {
                return String.Empty;
            }
            return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
        }

        public static string AssemblyCompany
        {
            get
            {
                Object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                if (attributes.Length == 0)
                {
                    return String.Empty;
                }
                return ((AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }

        public static string AssemblyCompanyRemote(Assembly assembly)
        {
            Object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
            if (attributes.Length == 0)
            {
                return String.Empty;
            }
            return ((AssemblyCompanyAttribute)attributes[0]).Company;
        }
        #endregion
    }
}
