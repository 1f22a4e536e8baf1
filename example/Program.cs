/*
 * Host example: plays the script host's part on the stand-ins of stubs/. It creates the script,
 * runs the game's first frame, then reads one line at a time from the input: a key name presses
 * that key for one frame, "wait MS" runs frames of 16 ms, and cam, fov, clock, pause, fade and box
 * set the game's state. At the end of input it aborts the script.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Aviation;
using GTA.Math;

public static class Program
{
    public static void Main() => Run(Console.In);

    public static void Run(TextReader input)
    {
        var script = new ALSF2_Ultimate();
        Frame(script);
        string line;
        while ((line = input.ReadLine()) != null)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            var numbers = words.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f).ToArray();
            switch (words[0])
            {
                case "wait":
                    for (int ms = 0; ms < numbers[0]; ms += 16) Frame(script);
                    break;
                case "cam":
                    Game.CameraPosition = new Vector3(numbers[0], numbers[1], numbers[2]);
                    Game.CameraTarget = new Vector3(numbers[3], numbers[4], numbers[5]);
                    break;
                case "fov": Game.Fov = numbers[0]; break;
                case "clock": Game.ClockHours = (int)numbers[0]; Game.ClockMinutes = (int)numbers[1]; break;
                case "pause": Game.PauseMenuActive = words[1] == "on"; break;
                case "fade": Game.ScreenFadedOut = words[1] == "on"; break;
                case "box":
                    Game.MapBoxes.Add(new[] { new Vector3(numbers[0], numbers[1], numbers[2]), new Vector3(numbers[3], numbers[4], numbers[5]) });
                    break;
                default:
                    var key = (Keys)Enum.Parse(typeof(Keys), words[0], true);
                    Game.KeysPressed.Add(key);
                    script.RaiseKeyDown(key);
                    Frame(script);
                    Game.KeysPressed.Clear();
                    break;
            }
        }
        script.Abort();
    }

    public static void Frame(Script script)
    {
        Game.GameTime += 16;
        script.RaiseTick();
    }
}
