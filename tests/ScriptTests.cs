using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GTA;
using GTA.Aviation;
using GTA.Math;
using Xunit;

// One class, so the tests run one at a time: they share the stand-in's state and the ini.
public class ScriptTests : IDisposable
{
    private static readonly string Folder = Path.GetDirectoryName(typeof(ALSF2_Ultimate).Assembly.Location);
    private static readonly string IniPath = Path.Combine(Folder, "ALSF2_Rabbit_Config.ini");
    private static readonly string FlarePath = Path.Combine(Folder, "ALSF2", "flare.png");
    // RWY 21's first light, and a camera 120 m north of it looking at it.
    private static readonly Vector3 Light0 = new Vector3(-1289.786f, -2130.398f, 18.8412f);
    /// <summary>
    /// This opens a second section after the SETTINGS lines that WriteIni writes, so it must come
    /// last among WriteIni's arguments or later settings land in SYSTEMS.
    /// </summary>
    private const string RunwayOn = "[SYSTEMS]\nRWY_21 = True";

    /// <summary>
    /// The ini is deleted so a test without WriteIni sees the first tick create the defaults.
    /// GameTime 0 makes the first frame print time 16.
    /// </summary>
    public ScriptTests()
    {
        File.Delete(IniPath);
        Game.GameTime = 0;
        Game.CameraPosition = Light0 + new Vector3(0f, 120f, 0f);
        Game.CameraTarget = Light0;
        Game.Fov = 50f;
        Game.ClockHours = 12;
        Game.ClockMinutes = 0;
        Game.PauseMenuActive = Game.ScreenFadedOut = false;
        Game.MapBoxes.Clear();
    }

    /// <summary>
    /// This restores the texture that the missing-texture test renames, even when that test's
    /// asserts fail.
    /// </summary>
    public void Dispose()
    {
        if (File.Exists(FlarePath + ".off")) File.Move(FlarePath + ".off", FlarePath);
    }

    /// <summary>
    /// The finally block puts the console back even when the action throws, so later tests still
    /// print to the real output.
    /// </summary>
    private static string Capture(Action action)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>
    /// Each call builds a new script, runs its first frame, then aborts it at the end of input, so
    /// one Run is one whole session.
    /// </summary>
    private static string Run(string input) => Capture(() => Program.Run(new StringReader(input)));

    private static void WriteIni(params string[] lines) => File.WriteAllText(IniPath, "[SETTINGS]\n" + string.Join("\n", lines));

    private static string Ini => File.ReadAllText(IniPath);

    /// <summary>
    /// Press("Down", 3) gives "Down\nDown\nDown\n", which is three presses of one frame each.
    /// </summary>
    private static string Press(string key, int times) => string.Concat(Enumerable.Repeat(key + "\n", times));

    /// <summary>
    /// The words of each printed light or sprite line; the first word is the game time.
    /// </summary>
    private static List<string[]> Lines(string output, string kind) =>
        output.Split('\n').Select(l => l.Trim().Split(' ')).Where(w => w.Length > 1 && w[1] == kind).ToList();

    private static int Time(string[] words) => int.Parse(words[0]);

    [Fact]
    public void FirstTickCreatesTheIniWithItsDefaults()
    {
        // Empty input runs just the first frame and the abort, which is enough to write the
        // defaults.
        Run("");
        foreach (var entry in new[] { "MenuKey = F6", "Brightness = 40", "FarGlow = True", "FarGlowSize = 45", "DimByDay = True",
                     "FlareColor = 215,230,255", "GroundLightColor = 220,232,255", "RWY_21 = False", "Strawberry_Heli = False" })
            Assert.Contains(entry, Ini);
    }

    [Fact]
    public void FirstTickUsesAnExistingIniAndStartsItsSystems()
    {
        WriteIni("MenuKey = F7", "Brightness = 50", "FarGlowSize = 60", "DimByDay = False", "FlareColor = 10,20,30",
            "GroundLightColor = 1,2", RunwayOn);
        // The ini sets F7 as the menu key, so F6 opens nothing. The malformed GroundLightColor
        // leaves the default 220,232,255 in the expected light line. The sprite sits at 640,360
        // because the camera looks straight at Light0.
        string output = Run("F6\nF7");

        Assert.Contains("16 light -1289.79,-2130.40,18.84 rgb 220,232,255 range 30.00 intensity 50.00", output);
        Assert.Contains("16 sprite flare.png at 640.0,360.0 size 60.0 argb 255,10,20,30", output);
        // F6 is not the menu key any more; 50 is not in the brightness list, which shows 40.
        Assert.Single(Regex.Matches(output, "== ALSF-2"));
        foreach (var item in new[] { "> [x] RWY 21", "Helligkeit (Bodenlicht) < 40 >", "Glow-Größe < 60 >", "[ ] Tagsüber dimmen" })
            Assert.Contains(item, output);
    }

    [Fact]
    public void MenuKeyOpensTheMenuAndBackClosesIt()
    {
        // A menu key raised before the script's first frame still leaves that frame without a
        // menu.
        var script = new ALSF2_Ultimate();
        script.RaiseKeyDown(Keys.F6);
        Assert.DoesNotContain("== ALSF-2", Capture(() => Program.Frame(script)));

        // Down is not taken while the menu is closed, so both openings show the first item selected.
        string output = Run("F6\nBack\nDown\nF6");
        // Back and Down print nothing, so only the two F6 openings draw.
        Assert.Equal(2, Regex.Matches(output, "== ALSF-2").Count);
        Assert.Equal(2, Regex.Matches(output, Regex.Escape("> [ ] RWY 21")).Count);
    }

    [Fact]
    public void SwitchedOnRunwayFlashesItsChainInSequence()
    {
        // The input is F6 at 32 and Return at 48, then 60 frames. The first light's time becomes
        // t0.
        string output = Run("F6\nReturn\nwait 960");
        Assert.Contains("RWY_21 = True", Ini);

        var lights = Lines(output, "light");
        int t0 = Time(lights[0]);
        // The times at which each light's flash begins, the lights ordered by their distance from the
        // chain's start: six chain lights 500/6 ms apart, then the two extras with the last one.
        var starts = lights.GroupBy(w => w[2])
            .OrderBy(g => { var p = g.Key.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                // Lights are ordered by their squared horizontal distance from Light0. A start is
                // a frame whose light was not drawn 16 ms earlier.
                return Math.Pow(p[0] - Light0.X, 2) + Math.Pow(p[1] - Light0.Y, 2); })
            .Select(g => g.Select(Time).Where(t => !g.Any(w => Time(w) == t - 16)).Select(t => t - t0).ToArray())
            .ToArray();
        // These are the nominal starts k × 500/6 rounded up to the next frame. For example, 83.3
        // gives 96, 416.7 gives 432 and 583.3 gives 592.
        int[][] expected = { new[] { 0, 512 }, new[] { 96, 592 }, new[] { 176, 672 }, new[] { 256, 752 }, new[] { 336, 848 },
            new[] { 432, 928 }, new[] { 432, 928 }, new[] { 432, 928 } };
        Assert.Equal(expected, starts);
    }

    [Fact]
    public void SwitchedOffRunwayFinishesTheRunningCycle()
    {
        // Switched off 1216 ms after it started: the third cycle still runs to its end at 1500 ms.
        string output = Run("F6\nReturn\nwait 1200\nReturn\nwait 1000");
        // The last frame before the third cycle ends at 1500 is 1488 after the first.
        var times = Lines(output, "light").Select(Time).ToList();
        Assert.Equal(1488, times.Max() - times.Min());
        Assert.Contains("RWY_21 = False", Ini);
    }

    [Fact]
    public void HelipadStrobeFlashesFiveTimesThenPausesAndStopsAtOnce()
    {
        // The camera stands 120 m south of its target and looks north.
        Game.CameraPosition = new Vector3(312.8f, -1571.3f, 46.5f);
        Game.CameraTarget = new Vector3(312.8f, -1451.3f, 46.5f);
        // Five Downs select the sixth item, Strawberry_Heli.
        string output = Run("F6\n" + Press("Down", 5) + "Return\nwait 2400\nReturn\nwait 500");

        var lit = Lines(output, "light").Select(Time).ToList();
        // Relative times 0 to 2400 are lit in the first 100 ms of each 200 ms, within the first
        // second of each 2 s, which gives five flashes then a pause. The Return that switches it
        // off comes at 2416, where 2416 % 2000 % 200 = 16 would be lit, so leaving it out shows
        // the stop is immediate.
        var expected = Enumerable.Range(0, 2416 / 16).Select(i => i * 16).Where(t => t % 2000 < 1000 && t % 200 < 100);
        Assert.Equal(expected, lit.Select(t => t - lit[0]));
        Assert.Contains("Strawberry_Heli = False", Ini);
    }

    [Fact]
    public void BrightnessAndGlowSizeFollowTheMenu()
    {
        // The first right step selects brightness (item 6) and moves it to 80. The second selects
        // glow size (item 8) and moves it to 60. Eight Ups go back to RWY 21, and Return switches
        // it on. The expected range pairs 48 with brightness 80, as 30 went with 50 in the earlier
        // test.
        string output = Run("F6\n" + Press("Down", 6) + "Right\nDown\nDown\nRight\n" + Press("Up", 8) + "Return");
        Assert.Contains("light -1289.79,-2130.40,18.84 rgb 220,232,255 range 48.00 intensity 80.00", output);
        Assert.Contains("size 60.0 argb 127,", output);
        Assert.Contains("Brightness = 80", Ini);
        Assert.Contains("FarGlowSize = 60", Ini);
    }

    [Fact]
    public void FarGlowAndDimByDayFollowTheMenu()
    {
        WriteIni("FarGlow = False", RunwayOn);
        string output = Run("wait 600\nF6\n" + Press("Down", 7) + "Return\nwait 600\nDown\nDown\nReturn\nwait 600");

        // In a sprite line, word 8 is "A,R,G,B" and word 6 is the size.
        var sprites = Lines(output, "sprite").Select(w => (Time: Time(w), Alpha: int.Parse(w[8].Split(',')[0]))).ToList();
        // Frames of 16 ms: the first, 38 for each wait, one for each key.
        int glowOn = 16 + 608 + 16 * 9, dimOff = glowOn + 608 + 16 * 3;
        Assert.Equal(glowOn, sprites.Min(s => s.Time));
        // At the default noon clock the dimmed glow stays at or below 127.
        Assert.True(sprites.Where(s => s.Time < dimOff).Max(s => s.Alpha) <= 127);
        Assert.True(sprites.Where(s => s.Time >= dimOff).Max(s => s.Alpha) > 127);
        Assert.Contains("FarGlow = True", Ini);
        Assert.Contains("DimByDay = False", Ini);
    }

    [Theory]
    [InlineData(0, 0, 255)]
    [InlineData(6, 0, 191)]
    [InlineData(12, 0, 127)]
    [InlineData(20, 0, 191)]
    [InlineData(21, 0, 255)]
    public void GlowAlphaFollowsTheClock(int hours, int minutes, int alpha)
    {
        Game.ClockHours = hours;
        Game.ClockMinutes = minutes;
        WriteIni(RunwayOn);
        // The expected alpha is 255 at night, 191 at 6:00 and 20:00, and 127 at noon.
        Assert.Equal(alpha.ToString(), Lines(Run(""), "sprite")[0][8].Split(',')[0]);
    }

    [Theory]
    [InlineData(25f, "90.0")]
    [InlineData(100f, "27.0")]
    [InlineData(0f, "45.0")]
    public void GlowSizeFollowsTheFov(float fov, string size)
    {
        Game.Fov = fov;
        WriteIni(RunwayOn);
        // With the default size 45, FOV 25 expects 45 × 50 / 25 = 90. FOV 100 expects 27, which is
        // above 45 × 50 / 100 = 22.5. FOV 0 expects the unscaled 45.
        Assert.Equal(size, Lines(Run(""), "sprite")[0][6]);
    }

    [Theory]
    [InlineData("", true, true)]
    [InlineData("cam -1289.786 -1010.398 18.84 -1289.786 -2130.398 18.84", false, true)]
    [InlineData("cam -1289.786 6869.602 18.84 -1289.786 -2130.398 18.84", false, false)]
    [InlineData("cam -1289.786 -2010.398 18.84 -1289.786 -1900 18.84", true, false)]
    [InlineData("pause on", true, false)]
    [InlineData("fade on", true, false)]
    [InlineData("box -1500 -2080 0 -1100 -2070 60", true, false)]
    [InlineData("cam -1289.786 -130.398 18.84 -1289.786 -2130.398 18.84\nbox -1500 -1000 0 -1100 -990 60", false, true)]
    public void LightsAreDrawnOnlyWhereTheyCanBeSeen(string state, bool light, bool sprite)
    {
        WriteIni(RunwayOn);
        // The camera cases stand 1120 m, 9000 m and 2000 m north of Light0. One looks away from it
        // and one has a box between.
        string output = Run(state + "\nwait 600");
        // What the first frame drew, and the raycast it cached, came before the state was set.
        Assert.Equal(light, Lines(output, "light").Any(w => Time(w) > 200));
        Assert.Equal(sprite, Lines(output, "sprite").Any(w => Time(w) > 200));
    }

    [Fact]
    public void WithoutTheFlareTextureNoGlowIsDrawnAndTheMenuSaysSo()
    {
        File.Move(FlarePath, FlarePath + ".off");
        WriteIni(RunwayOn);
        // Up from the first item wraps to the last item, whose description is checked.
        string output = Run("F6\nUp");
        Assert.Empty(Lines(output, "sprite"));
        Assert.NotEmpty(Lines(output, "light"));
        Assert.Contains("-- Aktuell: F6 (Ändern in ALSF2_Rabbit_Config.ini) – flare.png fehlt, Glow deaktiviert!", output);
    }

    [Fact]
    public void AbortStopsEverySystemAndLeavesTheIni()
    {
        WriteIni(RunwayOn);
        string ini = Ini;
        var script = new ALSF2_Ultimate();
        Assert.NotEmpty(Capture(() => Program.Frame(script)));
        script.Abort();
        // 150 frames are 2400 ms of game time, and the aborted script prints nothing in them and
        // rewrites nothing in the ini.
        Assert.Empty(Capture(() => { for (int i = 0; i < 150; i++) Program.Frame(script); }));
        Assert.Equal(ini, Ini);
    }
}
