using System.IO.Compression;

namespace OSUpdateTool
{
    /// <summary>
    /// Extracts a package file (a .clp is a zip) into a folder.
    /// </summary>
    public class UnZip
    {
        public UnZip(string zipFile, string destFolder)
        {
            ZipFile.ExtractToDirectory(zipFile, destFolder);
        }
    }
}
