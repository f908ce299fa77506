/*
 * Replacement for Bitwave.Platform's FileSystemPath: a path value.
 */
namespace Bitwave.Platform
{
    public readonly struct FileSystemPath
    {
        private readonly string _path;

        public FileSystemPath(string path) => _path = path;

        public override string ToString() => _path;
    }
}
