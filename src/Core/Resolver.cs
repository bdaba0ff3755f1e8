/*
 * Decides which binding is in force. Features says which gestures and actions belong to Pro;
 * Resolver picks the binding for a gesture from the main set or from a profile of the app in
 * front, and makes anything Pro count as nothing when Pro is not active. The engine, the test
 * button and the check against Windows' own gestures all go through here, so they agree.
 */
namespace PadPilot.Core;

/// <summary>What is free and what needs Pro.</summary>
public static class Features
{
    /// <summary>
    /// Twists and five-finger gestures are Pro. Edges, corners and the three- and four-finger swipes
    /// and taps are free.
    /// </summary>
    public static bool IsProTrigger(string id) =>
        id == "twist4" || id.StartsWith("pinch5.", StringComparison.Ordinal) || id.StartsWith("twist5.", StringComparison.Ordinal);

    /// <summary>
    /// Own shortcuts (Keys, and an adjustment that presses its own keys), apps and web pages are
    /// Pro. Presets and the other adjustments are free.
    /// </summary>
    public static bool IsProBinding(Binding binding) => binding.Kind switch
    {
        ActionKind.Keys or ActionKind.Launch or ActionKind.Url => true,
        ActionKind.Adjust => binding.Adjust == Adjust.Keys,
        _ => false,
    };
}

/// <summary>Which binding a gesture runs.</summary>
public static class Resolver
{
    /// <summary>
    /// The binding in force for a trigger while app (a process name such as "chrome", or null) is
    /// in front. With Pro, the first enabled profile naming the app that binds the trigger wins
    /// over the main set; without Pro no profile applies, and a Pro trigger or Pro binding gives
    /// nothing.
    /// </summary>
    public static Binding Resolve(Settings settings, string trigger, string? app, bool pro)
    {
        var binding = settings.Get(trigger);
        if (pro && app is not null)
        {
            // Profiles override trigger by trigger: one that names the app but leaves this trigger
            // out lets the main binding (or a later profile) through.
            foreach (var profile in settings.Profiles)
            {
                if (profile.Enabled && Names(profile, app) && profile.Bindings.TryGetValue(trigger, out var own))
                {
                    binding = own;
                    break;
                }
            }
        }
        if (!pro && (Features.IsProTrigger(trigger) || Features.IsProBinding(binding)))
            return Binding.None;
        return binding;
    }

    /// <summary>
    /// Whether PadPilot acts on the trigger in some app: the main binding does something, or, with
    /// Pro, an enabled profile that names at least one app binds it to something.
    /// </summary>
    public static bool IsBound(Settings settings, string trigger, bool pro)
    {
        if (!Resolve(settings, trigger, null, pro).IsNone) return true;
        return pro && settings.Profiles.Any(p =>
            p.Enabled && AppNames(p).Any() && p.Bindings.TryGetValue(trigger, out var own) && !own.IsNone);
    }

    /// <summary>
    /// The app names a profile lists. Apps is free text such as "chrome, msedge.exe": names are
    /// split at commas, semicolons and line breaks, so a name may itself contain spaces.
    /// </summary>
    private static IEnumerable<string> AppNames(AppProfile profile) =>
        profile.Apps.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(WithoutExe);

    /// <summary>Whether the profile names the app, ignoring case and any ".exe" on either side.</summary>
    private static bool Names(AppProfile profile, string app) =>
        AppNames(profile).Contains(WithoutExe(app.Trim()), StringComparer.OrdinalIgnoreCase);

    private static string WithoutExe(string name) =>
        name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4].TrimEnd() : name;
}
