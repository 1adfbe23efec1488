/*
 * Replaces every character invalid in file names with the divider by splitting on them and
 * rejoining. Adjacent invalid characters each leave a divider, and null returns an empty string.
 */
using System.IO;

namespace Braritro.Shared.Extensions
{
    public static class PathExtensions
    {
        public static string ReplaceInvalidChars(this string filename, char divider)
        {
            if (filename != null)
                return string.Join(divider, filename.Split(Path.GetInvalidFileNameChars()));
            return string.Empty;
        }
    }
}
