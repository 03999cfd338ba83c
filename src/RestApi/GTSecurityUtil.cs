/*
 * Rejects a name that is null or contains any character the platform disallows in file names, for
 * callers that use the name as a file name.
 */
using System.IO;

namespace dalsavik.RestApi
{
    public static class GTSecurityUtil
    {
        /// <summary>
        /// The character set is read once per process and reused for every check.
        /// </summary>
        private static readonly char[] InvalidFilenameChars = Path.GetInvalidFileNameChars();

        public static bool HasBadCharacters(string name)
        {
            return name == null || name.IndexOfAny(InvalidFilenameChars) >= 0;
        }
    }
}
