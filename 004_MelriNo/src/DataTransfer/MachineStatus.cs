/*
 * Status payload pairing a sender hash with a machine code.
 */
namespace MelriNo.DataTransfer
{

    public class MachineStatus
    {
        public string SenderHash { get; set; }

        public string MachineCode { get; set; }
    }
}
