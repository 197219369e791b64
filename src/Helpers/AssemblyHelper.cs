/*
 * Reads an assembly's file version from its AssemblyFileVersionAttribute, returning an empty
 * string when the assembly or the attribute is absent.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Brarovo.Front.Automation.Launcher.Console.Helpers
{
    internal static class AssemblyHelper
    {
        private static T GetAssemblyCustomAttribute<T>(Assembly assembly) where T : Attribute
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }
            var attributes = assembly.GetCustomAttributes(typeof(T), false).Cast<T>();
            return attributes.FirstOrDefault();
        }

        /// <summary>
        /// Start embeds this value in the service URI, so an assembly without the attribute is
        /// published under an empty version.
        /// </summary>
        public static string GetAssemblyVersion(Assembly assembly)
        {
            if (assembly == null)
            {
                return string.Empty;
            }

            var versionAttribute = GetAssemblyCustomAttribute<AssemblyFileVersionAttribute>(assembly);
            if (versionAttribute != null)
            {
                return versionAttribute.Version;
            }

            return string.Empty;
        }
    }
}
