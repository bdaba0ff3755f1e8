/*
 * Adjusts built-in display brightness through WMI in root\WMI using late-bound COM calls. Change
 * wraps TryChange with one retry. TryChange reads the level through the lazily connected service
 * from Service, clamps a target and writes it. The connection, cached level and Supported flag are
 * shared static state.
 */
namespace PadPilot.Shell;

internal static class Brightness
{
    /// <summary>
    /// Only ever flips to false, when no active monitor reports or accepts brightness; after that
    /// Change skips WMI.
    /// </summary>
    public static bool Supported { get; private set; } = true;

    static object? _service;
    static int? _level;
    static DateTime _readAt = DateTime.MinValue;
    static int _failures;

    // Change the brightness by `change` percent; returns the new level (0-100),
    // or null when the panel doesn't expose software brightness (HDR, DDC/CI,
    // external monitor) – mark unsupported so we stop trying.
    public static int? Change(int change)
    {
        if (!Supported) return null;
        for (int attempt = 1; ; attempt++)
            try
            {
                var value = TryChange(change);
                _failures = 0;
                return value;
            }
            catch (Exception ex) when (ex is
                System.Runtime.InteropServices.COMException or
                Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or
                InvalidCastException or NullReferenceException or FormatException)
            {
                // Only the first failure since the last success is logged; clearing the handle and
                // level makes the retry reconnect and reread.
                if (_failures++ == 0) Log.Write($"brightness (attempt {attempt})", ex);
                _service = null; _level = null;
                // Giving up here leaves Supported true, so later calls try again.
                if (attempt == 2) return null;
                // Some failures (a reset handle, a panel switching on) take a wink to settle
                Thread.Sleep(30);
            }
    }

    static int? TryChange(int change)
    {
        dynamic service = Service();
        // The cached level counts from the last successful set, so steps within 3 seconds build on
        // the previous target.
        if (_level is null || (DateTime.Now - _readAt).TotalSeconds > 3)
        {
            // Cleared so that a query with no rows marks the display unsupported below.
            _level = null;
            foreach (var monitor in service.ExecQuery(
                "SELECT CurrentBrightness FROM WmiMonitorBrightness WHERE Active=TRUE"))
            {
                _level = Convert.ToInt32(monitor.Properties_["CurrentBrightness"].Value);
                break;
            }
        }
        if (_level is null) { Supported = false; return null; }
        // Level 95 with change 10 gives 100; 3 with -10 gives 0.
        var target = Math.Clamp(_level.Value + change, 0, 100);

        bool applied = false;
        foreach (var method in service.ExecQuery(
            "SELECT * FROM WmiMonitorBrightnessMethods WHERE Active=TRUE"))
        {
            dynamic parameters = method.Methods_["WmiSetBrightness"].InParameters.SpawnInstance_();
            // Set takes up to a second to apply – return at once, like the volume keys
            parameters.Properties_["Timeout"].Value = 0;
            parameters.Properties_["Brightness"].Value = target;
            method.ExecMethod_("WmiSetBrightness", parameters);
            applied = true;
        }
        if (!applied) { Supported = false; return null; }

        _level = target;
        _readAt = DateTime.Now;
        return target;
    }

    static object Service()
    {
        // Made once and reused until Change clears it; a missing locator ProgID throws
        // COMException, which Change treats as a normal failure.
        if (_service is not null) return _service;
        dynamic locator = Activator.CreateInstance(
            Type.GetTypeFromProgID("WbemScripting.SWbemLocator")
            ?? throw new System.Runtime.InteropServices.COMException("WMI isn't available"))!;
        return _service = locator.ConnectServer(".", "root\\WMI");
    }
}
