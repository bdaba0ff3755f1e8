/*
 * Declares what one touchpad report says once it is read: the fingers on the pad, in the pad's own
 * millimetres, and whether the pad is pressed down as a click. Touchpad builds these from raw input,
 * the recognizer reads them in order, and the settings page and the tour draw them.
 */
namespace PadPilot.Core;

/// <summary>
/// One finger on the pad. Id follows the same finger from report to report; X runs right and Y runs
/// down from the pad's top-left corner, in millimetres.
/// </summary>
public sealed record Contact(int Id, double X, double Y);

/// <summary>
/// The fingers on the pad at one moment. TimeMs is a tick count in milliseconds, so only differences
/// between frames mean anything; Pressed is true while the pad is clicked down.
/// </summary>
public sealed record TouchFrame(long TimeMs, IReadOnlyList<Contact> Contacts, bool Pressed)
{
    /// <summary>A frame with no fingers, which ends any run in progress.</summary>
    public static TouchFrame Empty(long timeMs) => new(timeMs, Array.Empty<Contact>(), false);
}
