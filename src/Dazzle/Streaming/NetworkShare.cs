namespace Dazzle.Streaming
{
    using System.IO;

    public static class NetworkShare
    {
        /// <summary>
        /// Connects the share that holds the package: true when the folder holding the path can be reached.
        /// </summary>
        public static bool Connect(string path, bool foreground, bool force)
        {
            // This is false when the folder does not exist or the path has no folder part.
            return Directory.Exists(Path.GetDirectoryName(path));
        }
    }
}
