/*
 * Formats an assembly version as Major.Minor.Build and drops the revision. The parameterless form
 * uses the entry assembly. A null assembly or missing version gives an empty string.
 */
using System.Reflection;

namespace Braritro.Shared.Extensions
{
    public static class VersionExtensions
    {
        public static string VersionString()
        {
            return VersionString(Assembly.GetEntryAssembly());
        }

        public static string VersionString(this Assembly? assembly)
        {
            if (assembly != null)
            {
                var version = assembly.GetName().Version;
                if (version != null)
                    return $"{version.Major}.{version.Minor}.{version.Build}";
            }
            return string.Empty;
        }
    }
}
