/*
 * Pairs one file scan with read information of generic type T.
 */
using HardwareAccess.Domain;

namespace MelviTec.DataTransfer
{
    public class ScanAndReadResult<T>
    {
        public FileScan FileScan { get; set; }
        public T ReadInformation { get; set; }
    }
}
