/*
 * Reports a needed file that is missing and keeps its path for callers.
 */
using System;

namespace Velretra.Base.Exceptions
{
    public class RequiredFileNotFoundException : Exception
    {
        public string FilePath { get; private set; }

        public RequiredFileNotFoundException(string filePath) : base("Required file not found : " + filePath)
        {
            FilePath = filePath;
        }
    }
}
