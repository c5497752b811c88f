/*
 * Pairs a POS payment response with a machine code.
 */
using MelviTec.DataTransfer;

namespace MelriNo.DataTransfer;

public class PosResult
{
    public PosPaymentResponse PosResponse { get; set; }

    public string MachineCode { get; set; }
}
