/*
 * Derives a fixed set of folder and file locations from one work directory by combining it with
 * constant names. The parameterless constructor takes the folder of the running process's main
 * executable. All properties stay settable, and changing WorkDirectory afterwards leaves the
 * derived paths unchanged.
 */
using System.IO;

namespace HardwareAccess.Domain
{
    /// <summary>
    /// Aggregates
    /// </summary>
    public class ApplicationPaths
    {
        public ApplicationPaths(string workDirectory)
        {
            // Assigned first, since each path below is combined with this property.
            WorkDirectory = workDirectory;
            DocumentScanDir = Path.Combine(WorkDirectory, "Scans");
            IdentityCardScanDir = Path.Combine(WorkDirectory, "CI");
            SignaturesDir = Path.Combine(WorkDirectory, "Signatures");
            TerminalFilePath = Path.Combine(WorkDirectory, "totem.txt");
            OcrTrainingData = Path.Combine(WorkDirectory, "tessdata");
        }

        public ApplicationPaths() : this(GetCurrentProcessPath())
        {
        }

        private static string GetCurrentProcessPath()
        {
            return Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
        }

        public string WorkDirectory { get; set; }
        public string DocumentScanDir { get; set; }
        public string IdentityCardScanDir { get; set; }
        public string SignaturesDir { get; set; }
        public string TerminalFilePath { get; set; }
        public string OcrTrainingData { get; set; }
    }
}
