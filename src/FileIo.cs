using System.IO;

namespace PortableUpdateManager
{
    internal static class FileIo
    {
        /// <summary>
        /// Reads the whole file even while another program holds it open, as a running browser
        /// does with its Local State file.
        /// </summary>
        public static byte[] Read(string path)
        {
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                                             FileShare.ReadWrite | FileShare.Delete))
            using (var buffer = new MemoryStream())
            {
                file.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
