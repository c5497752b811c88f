using System.IO;

namespace HardwareAccess.Domain
{
    /// <summary>
    /// Class that is used to hold a scanned file.
    /// </summary>
    public class FileScan
    {
        public string FileName { get; set; }
        public byte[] Content { get; set; }

        public string FileExtension
        {
            get
            {
                if (FileName != null)
                {
                    // Extension includes the leading dot, for example ".pdf", and is empty when
                    // there is none.
                    return new FileInfo(FileName).Extension;
                }

                return null;
            }
        }
    }
}
