/*
 * Deposit fill levels from measured document depth; Unknown is the zero default.
 */
namespace MelriNo.DataTransfer.Enum
{
  public enum FillStatus
  {
    Unknown = 0,
    Normal,
    Almost,
    Full
  }
}
