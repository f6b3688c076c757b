/*
 * Abstracts where temporary files go and which directory holds the running program.
 */
namespace Velretra.Base
{
    public interface IPathProvider
    {
        string GetTempFilePath(string extension);
        string GetAssemblyContainingDirectory();
    }
}
