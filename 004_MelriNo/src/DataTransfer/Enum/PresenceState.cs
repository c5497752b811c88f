/*
 * Proximity check outcome; Undefined when every check attempt returned no reading.
 */
namespace MelriNo.DataTransfer.Enum
{
  public enum PresenceState
  {
    Undefined = 0,
    Present,
    Absent
  }
}
