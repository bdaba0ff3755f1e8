/*
 * The catalogue of gestures PadPilot knows: every id the recognizer can return and no other, each
 * with the group and name the settings page shows. Settings.Tidy drops bindings whose id is not
 * found here, so an id the recognizer returns must be listed or its binding would be thrown away.
 */
namespace PadPilot.Core;

/// <summary>
/// One gesture. Id is the dot-separated id the recognizer returns and the settings file keys
/// bindings by; Group and Name are what people see. Continuous gestures run for as long as the
/// fingers move (Began, Adjusted, Ended) and take adjustments; the rest fire once.
/// </summary>
public sealed record Trigger(string Id, string Group, string Name, bool Continuous);

/// <summary>The known gestures, in the order the settings page lists them.</summary>
public static class Gestures
{
    // PadView.Describe leads finger gestures with these group names and lower-cases the name after
    // them ("Three fingers: swipe up"), so names are written to read well either way.
    private const string Edges = "Edges", Corners = "Corners",
                         Three = "Three fingers", Four = "Four fingers", Five = "Five fingers";

    public static IReadOnlyList<Trigger> All { get; } = new Trigger[]
    {
        new("edge.left", Edges, "Slide along the left edge", true),
        new("edge.right", Edges, "Slide along the right edge", true),
        new("edge.top", Edges, "Slide along the top edge", true),
        new("edge.bottom", Edges, "Slide along the bottom edge", true),
        new("corner.topleft", Corners, "Hold in the top-left corner", false),
        new("corner.topright", Corners, "Hold in the top-right corner", false),
        new("corner.bottomleft", Corners, "Hold in the bottom-left corner", false),
        new("corner.bottomright", Corners, "Hold in the bottom-right corner", false),
        new(Swipe(3, "up"), Three, "Swipe up", false),
        new(Swipe(3, "down"), Three, "Swipe down", false),
        new(Swipe(3, "left"), Three, "Swipe left", false),
        new(Swipe(3, "right"), Three, "Swipe right", false),
        new("tap3", Three, "Tap", false),
        new(Swipe(4, "up"), Four, "Swipe up", false),
        new(Swipe(4, "down"), Four, "Swipe down", false),
        new(Swipe(4, "left"), Four, "Swipe left", false),
        new(Swipe(4, "right"), Four, "Swipe right", false),
        new("tap4", Four, "Tap", false),
        new("twist4", Four, "Twist", true),
        new("pinch5.in", Five, "Pinch in", false),
        new("pinch5.out", Five, "Spread out", false),
        new("twist5.cw", Five, "Twist clockwise", false),
        new("twist5.ccw", Five, "Twist anticlockwise", false),
    };

    private static readonly Dictionary<string, Trigger> ById = All.ToDictionary(t => t.Id);

    /// <summary>The gesture with this id, or null for an id PadPilot does not know.</summary>
    public static Trigger? Find(string id) => ById.GetValueOrDefault(id);

    /// <summary>The id of a swipe: fingers 3 and direction "right" give "swipe3.right".</summary>
    public static string Swipe(int fingers, string direction) => $"swipe{fingers}.{direction}";
}
