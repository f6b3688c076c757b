/*
 * Builds unique temporary file paths from a GUID written as 32 hex digits plus the given
 * extension, and returns the program's base directory.
 */
using System;
using System.IO;

namespace Velretra.Base
{
    public class PathProvider : IPathProvider
    {
        public string GetTempFilePath(string extension)
        {
            // The extension is expected without a dot, because this code inserts one.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + extension);
        }

        public string GetAssemblyContainingDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
