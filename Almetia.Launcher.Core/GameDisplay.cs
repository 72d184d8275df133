using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json.Serialization;

namespace Almetia.Launcher.Core;

/// <summary>A screen size in pixels.</summary>
public readonly record struct DisplayResolution(int Width, int Height)
{
    /// <summary>
    /// The invariant culture keeps digits unlocalised in the picker.
    /// </summary>
    public override string ToString()
        => Width.ToString(CultureInfo.InvariantCulture) + " × "
           + Height.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// A monitor as the system reports it: its name, whether it is the primary one, the size its desktop
/// currently uses and the resolutions it offers.
/// </summary>
public sealed record MonitorInfo(string Name, bool Primary, DisplayResolution Current,
    IReadOnlyList<DisplayResolution> Resolutions);

/// <summary>
/// Where the game client is displayed: the monitor it gets, its window mode and the screen resolution
/// it is drawn in. Whichever values the launcher saved before, <see cref="GameDisplay.Effective"/> only
/// lets them through against the screens of this machine right now, and
/// <see cref="GameDisplay.Arguments"/> is what it hands to the game client on its command line.
/// </summary>
/// <remarks>
/// <see cref="Monitor"/> is 0 for the primary screen, otherwise the monitor's position in the system's
/// report, numbered from 1.
/// </remarks>
public sealed class DisplayChoice
{
    public DisplayMode Mode { get; set; } = DisplayMode.Borderless;
    public int Width { get; set; }
    public int Height { get; set; }
    public int Monitor { get; set; }

    [JsonIgnore]
    public DisplayResolution Resolution => new(Width, Height);
}

/// <summary>
/// What screens the system shows and the display settings turned into the game client's command line
/// arguments: <c>-screen-fullscreen</c>, <c>-window-mode</c>, <c>-screen-width</c>,
/// <c>-screen-height</c> and <c>-monitor</c>.
/// </summary>
public static class GameDisplay
{
    /// <summary>
    /// The resolutions of a monitor kept for the picker: every axis positive, deduplicated, the largest
    /// first.
    /// </summary>
    public static IReadOnlyList<DisplayResolution> Distinct(IEnumerable<DisplayResolution> modes)
    {
        var list = new List<DisplayResolution>();
        // Axes of zero or less are dropped, and duplicates are removed by record equality. The
        // order is width descending, then height, e.g. 1920 × 1080, 1280 × 1024, 1280 × 720.
        list.AddRange(modes.Where(r => r.Width > 0 && r.Height > 0).Distinct()
            .OrderByDescending(r => r.Width).ThenByDescending(r => r.Height));
        return new ReadOnlyCollection<DisplayResolution>(list);
    }

    /// <summary>
    /// The number of the primary monitor among the order the system reports, numbered from 1, or 1 when
    /// the report names none.
    /// </summary>
    public static int MainMonitor(IReadOnlyList<MonitorInfo> monitors)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        for (var i = 0; i < monitors.Count; i++)
            if (monitors[i].Primary) return i + 1;
        // This falls back to 1 even for an empty list, so callers must check the count before
        // indexing.
        return 1;
    }

    /// <summary>
    /// Defaults: the primary monitor, borderless, sized to its full desktop.
    /// </summary>
    public static DisplayChoice Reset(IReadOnlyList<MonitorInfo> monitors)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        var monitor = MainMonitor(monitors);
        // With no monitors reported, the default is monitor 1 with a 0 × 0 size.
        var size = monitors.Count > 0 ? monitors[monitor - 1].Current : default;
        return new DisplayChoice
        { Mode = DisplayMode.Borderless, Width = size.Width, Height = size.Height, Monitor = monitor };
    }

    /// <summary>
    /// The saved display settings adapted to the screens of this machine. Monitor 0 is the primary, a
    /// monitor the system no longer reports starts over, borderless is sized to the current desktop of
    /// the monitor, and a size the monitor no longer offers reverts to the borderless default.
    /// </summary>
    public static DisplayChoice Effective(DisplayChoice? saved, IReadOnlyList<MonitorInfo> monitors)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        // An undefined mode from saved settings, or a machine with no monitors, falls back to the
        // defaults.
        if (saved is null || monitors.Count == 0 || !Enum.IsDefined(saved.Mode)) return Reset(monitors);
        // 0 is resolved to a real number here, so the returned choice never holds 0.
        var monitor = saved.Monitor == 0 ? MainMonitor(monitors) : saved.Monitor;
        if (monitor < 1 || monitor > monitors.Count) return Reset(monitors);
        var screen = monitors[monitor - 1];
        // Borderless ignores the saved size and always follows the monitor's current desktop.
        if (saved.Mode == DisplayMode.Borderless)
            return new DisplayChoice
            { Mode = DisplayMode.Borderless, Width = screen.Current.Width, Height = screen.Current.Height, Monitor = monitor };
        // Record struct equality compares both width and height.
        if (!screen.Resolutions.Contains(saved.Resolution)) return Reset(monitors);
        return new DisplayChoice
        { Mode = saved.Mode, Width = saved.Width, Height = saved.Height, Monitor = monitor };
    }

    /// <summary>
    /// The command line of the game client for these settings: the window mode, the screen size unless
    /// borderless, and <c>-monitor</c> when there is more than one monitor.
    /// </summary>
    public static IReadOnlyList<string> Arguments(DisplayChoice choice, int monitorCount)
    {
        ArgumentNullException.ThrowIfNull(choice);
        var width = choice.Width.ToString(CultureInfo.InvariantCulture);
        var height = choice.Height.ToString(CultureInfo.InvariantCulture);
        // Every mode other than Fullscreen and Windowed takes the borderless arm, which passes no
        // size.
        var arguments = choice.Mode switch
        {
            DisplayMode.Fullscreen => new List<string>(8)
            {
                "-screen-fullscreen", "1", "-window-mode", "exclusive",
                "-screen-width", width, "-screen-height", height,
            },
            DisplayMode.Windowed => new List<string>(6)
            {
                "-screen-fullscreen", "0", "-screen-width", width, "-screen-height", height,
            },
            _ => new List<string>(4) { "-screen-fullscreen", "1", "-window-mode", "borderless" },
        };
        // The monitor is named only when there is more than one to choose from.
        if (monitorCount > 1)
            arguments.AddRange(["-monitor", choice.Monitor.ToString(CultureInfo.InvariantCulture)]);
        return arguments;
    }
}
