/*
 * Zero marks an undefined message; the other three codes name window actions.
 */
namespace HardwareAccess.Domain.Enum
{
    public enum WindowMessage
    {
        Undefined = 0x00,
        CloseWindow = 0x01,
        ButtonOk = 0x02,
        ButtonCancel = 0x03
    }
}
