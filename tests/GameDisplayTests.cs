/*
 * Tests how GameDisplay turns a saved DisplayChoice and the list of monitors into the game's
 * command-line arguments, falling back to a reset choice when the saved one no longer fits.
 * Monitors are counted from 1 in choices and arguments, and MainMonitor gives the position of the
 * primary one.
 */
using Almetia.Launcher.Core;

namespace Almetia.Tests;

public class GameDisplayTests
{
    private static readonly DisplayResolution FullHd = new(1920, 1080), Hd = new(1280, 720), Sxga = new(1280, 1024);

    /// <summary>
    /// The left monitor's list goes through Distinct, which drops the duplicate Hd and the 0-width
    /// entry and puts the larger size first, giving [Sxga, Hd].
    /// </summary>
    private static readonly IReadOnlyList<MonitorInfo> Two =
    [
        new("left", false, Hd, GameDisplay.Distinct([Hd, new(0, 600), Sxga, Hd])),
        new("main", true, FullHd, GameDisplay.Distinct([Hd, FullHd])),
    ];

    [Fact]
    public void SavedSettingsBecomeTheCommandLine()
    {
        Assert.Equal([Sxga, Hd], Two[0].Resolutions);
        // The primary monitor is second in the list, so its number is 2.
        Assert.Equal(2, GameDisplay.MainMonitor(Two));
        // A saved Monitor of 0 ends up as -monitor 2, the primary monitor; windowed mode writes
        // fullscreen 0 plus size and monitor.
        var choice = GameDisplay.Effective(new DisplayChoice { Mode = DisplayMode.Windowed, Width = 1280, Height = 720, Monitor = 0 }, Two);
        Assert.Equal(["-screen-fullscreen", "0", "-screen-width", "1280", "-screen-height", "720", "-monitor", "2"], GameDisplay.Arguments(choice, Two.Count));

        // With nothing saved, the choice is borderless at the desktop size of the only monitor,
        // numbered 1.
        choice = GameDisplay.Effective(null, [Two[1]]);
        Assert.Equal((DisplayMode.Borderless, 1920, 1080, 1), (choice.Mode, choice.Width, choice.Height, choice.Monitor));
        // Here borderless writes only the fullscreen flag and the window mode, with no size or
        // monitor.
        Assert.Equal(["-screen-fullscreen", "1", "-window-mode", "borderless"], GameDisplay.Arguments(choice, 1));
        // Fullscreen becomes window mode exclusive, followed by size and monitor.
        Assert.Equal(["-screen-fullscreen", "1", "-window-mode", "exclusive", "-screen-width", "1280", "-screen-height", "1024", "-monitor", "1"],
            GameDisplay.Arguments(new DisplayChoice { Mode = DisplayMode.Fullscreen, Width = 1280, Height = 1024, Monitor = 1 }, 2));
    }

    [Fact]
    public void SettingsThatNoLongerFitFallBackToTheDefaults()
    {
        // Reset is borderless at the primary monitor's desktop size, here 1920x1080 on monitor 2.
        var reset = GameDisplay.Reset(Two);
        Assert.Equal((DisplayMode.Borderless, 1920, 1080, 2), (reset.Mode, reset.Width, reset.Height, reset.Monitor));
        // Each saved choice no longer fits: 1280x1024 is not in the primary monitor's list,
        // monitor 3 doesn't exist, and mode 7 is not a defined DisplayMode.
        foreach (var saved in new DisplayChoice[]
                 {
                     new() { Mode = DisplayMode.Fullscreen, Width = 1280, Height = 1024, Monitor = 2 },
                     new() { Mode = DisplayMode.Windowed, Width = 1280, Height = 720, Monitor = 3 },
                     new() { Mode = (DisplayMode)7, Width = 1280, Height = 720, Monitor = 1 },
                 })
        {
            var choice = GameDisplay.Effective(saved, Two);
            Assert.Equal((reset.Mode, reset.Width, reset.Height, reset.Monitor), (choice.Mode, choice.Width, choice.Height, choice.Monitor));
        }
        // Borderless follows the monitor's desktop whatever size was saved.
        var borderless = GameDisplay.Effective(new DisplayChoice { Mode = DisplayMode.Borderless, Width = 1, Height = 1, Monitor = 1 }, Two);
        // Monitor 1 is the left one, whose desktop is Hd, so the saved 1x1 becomes 1280x720.
        Assert.Equal((1280, 720, 1), (borderless.Width, borderless.Height, borderless.Monitor));
        // With no monitors at all the main monitor is still 1.
        Assert.Equal(1, GameDisplay.MainMonitor([]));
    }
}
