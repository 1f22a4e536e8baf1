/*
 * Stand-in for ScriptHookVDotNet v3 and the game it hosts, which can't run here. It holds only the
 * members that the script, the NativeUI replacement and the host example call, and does what the
 * game would from the small state in Game that the host sets: camera, FOV, clock, pause menu,
 * fade, map boxes and the keys pressed in this frame. Drawn lights and sprites print one line each.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event EventHandler Aborted;
        public event KeyEventHandler KeyDown;

        /// <summary>
        /// The folder that the host loaded the script's dll from.
        /// </summary>
        public string BaseDirectory => Path.GetDirectoryName(GetType().Assembly.Location);

        // Called by the host.
        public void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
        public void RaiseKeyDown(Keys key) => KeyDown?.Invoke(this, new KeyEventArgs(key));
        public void Abort() => Aborted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The game's state; the host sets it and advances the game time.
    /// </summary>
    public static class Game
    {
        public static int GameTime;
        public static Vector3 CameraPosition;
        public static Vector3 CameraTarget = new Vector3(0f, 1f, 0f);
        public static float Fov = 50f;
        public static int ClockHours = 12;
        public static int ClockMinutes;
        public static bool PauseMenuActive;
        public static bool ScreenFadedOut;
        /// <summary>
        /// Axis-aligned boxes of map geometry, each given by two opposite corners.
        /// </summary>
        public static readonly List<Vector3[]> MapBoxes = new List<Vector3[]>();
        public static readonly HashSet<Keys> KeysPressed = new HashSet<Keys>();
    }

    public enum IntersectFlags { Map = 1 }

    public class Entity { }

    public struct RaycastResult
    {
        public bool DidHit;
        public Vector3 HitPosition;
    }

    public static class World
    {
        /// <summary>
        /// Tests the segment against every map box (slab method) and gives the nearest hit.
        /// </summary>
        public static RaycastResult Raycast(Vector3 source, Vector3 target, IntersectFlags flags, Entity ignore)
        {
            var result = new RaycastResult();
            Vector3 d = target - source;
            float nearest = float.MaxValue;
            foreach (var box in Game.MapBoxes)
            {
                float enter = 0f, exit = 1f;
                float[] s = { source.X, source.Y, source.Z }, dir = { d.X, d.Y, d.Z };
                float[] a = { box[0].X, box[0].Y, box[0].Z }, b = { box[1].X, box[1].Y, box[1].Z };
                for (int i = 0; i < 3 && enter <= exit; i++)
                {
                    float lo = System.Math.Min(a[i], b[i]), hi = System.Math.Max(a[i], b[i]);
                    if (dir[i] == 0f)
                    {
                        if (s[i] < lo || s[i] > hi) enter = 2f;
                        continue;
                    }
                    float t1 = (lo - s[i]) / dir[i], t2 = (hi - s[i]) / dir[i];
                    enter = System.Math.Max(enter, System.Math.Min(t1, t2));
                    exit = System.Math.Min(exit, System.Math.Max(t1, t2));
                }
                if (enter <= exit && enter < nearest) nearest = enter;
            }
            if (nearest <= 1f)
            {
                result.DidHit = true;
                result.HitPosition = source + d * nearest;
            }
            return result;
        }
    }

    /// <summary>
    /// Reads and writes an ini file: [SECTION] lines and key = value lines.
    /// </summary>
    public class ScriptSettings
    {
        private readonly string _path;
        private readonly Dictionary<string, Dictionary<string, string>> _sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        private ScriptSettings(string path) { _path = path; }

        public static ScriptSettings Load(string path)
        {
            var settings = new ScriptSettings(path);
            if (!File.Exists(path)) return settings;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0) settings.SetValue(section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
            return settings;
        }

        public T GetValue<T>(string section, string key, T defaultValue)
        {
            if (!_sections.TryGetValue(section, out var values) || !values.TryGetValue(key, out var text))
                return defaultValue;
            try
            {
                if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception) { return defaultValue; }
        }

        public void SetValue<T>(string section, string key, T value)
        {
            if (!_sections.TryGetValue(section, out var values))
                _sections[section] = values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (var section in _sections)
            {
                lines.Add($"[{section.Key}]");
                lines.AddRange(section.Value.Select(v => $"{v.Key} = {v.Value}"));
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace GTA.Math
{
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public float DistanceTo(Vector3 other) => (other - this).Length;

        public Vector3 Normalized => this * (1f / Length);

        private float Length => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.X * f, v.Y * f, v.Z * f);
    }
}

namespace GTA.Native
{
    public enum Hash
    {
        GET_FINAL_RENDERED_CAM_COORD,
        GET_FINAL_RENDERED_CAM_FOV,
        GET_CLOCK_HOURS,
        GET_CLOCK_MINUTES,
        IS_PAUSE_MENU_ACTIVE,
        IS_SCREEN_FADED_OUT,
        DRAW_LIGHT_WITH_RANGE,
    }

    public static class Function
    {
        /// <summary>
        /// Answers the natives that read the game's state.
        /// </summary>
        public static T Call<T>(Hash hash, params object[] arguments)
        {
            switch (hash)
            {
                case Hash.GET_FINAL_RENDERED_CAM_COORD: return (T)(object)Game.CameraPosition;
                case Hash.GET_FINAL_RENDERED_CAM_FOV: return (T)(object)Game.Fov;
                case Hash.GET_CLOCK_HOURS: return (T)(object)Game.ClockHours;
                case Hash.GET_CLOCK_MINUTES: return (T)(object)Game.ClockMinutes;
                case Hash.IS_PAUSE_MENU_ACTIVE: return (T)(object)Game.PauseMenuActive;
                case Hash.IS_SCREEN_FADED_OUT: return (T)(object)Game.ScreenFadedOut;
                default: throw new NotSupportedException(hash.ToString());
            }
        }

        /// <summary>
        /// DRAW_LIGHT_WITH_RANGE(x, y, z, r, g, b, range, intensity) prints one line.
        /// </summary>
        public static void Call(Hash hash, params object[] arguments)
        {
            if (hash != Hash.DRAW_LIGHT_WITH_RANGE) throw new NotSupportedException(hash.ToString());
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "{0} light {1:0.00},{2:0.00},{3:0.00} rgb {4},{5},{6} range {7:0.00} intensity {8:0.00}",
                new[] { (object)Game.GameTime }.Concat(arguments).ToArray()));
        }
    }
}

namespace GTA.UI
{
    public static class Screen
    {
        /// <summary>
        /// Projects through the camera (position, look-at point, vertical FOV) onto a 1280 x 720
        /// screen; PointF.Empty where the point is behind the camera or off the screen.
        /// </summary>
        public static PointF WorldToScreen(Vector3 position, bool scaleWidth)
        {
            Vector3 forward = (Game.CameraTarget - Game.CameraPosition).Normalized;
            Vector3 right = Cross(forward, new Vector3(0f, 0f, 1f)).Normalized;
            Vector3 up = Cross(right, forward);
            Vector3 d = position - Game.CameraPosition;
            float depth = Dot(d, forward);
            if (depth <= 0f) return PointF.Empty;
            float halfHeight = (float)System.Math.Tan(Game.Fov * System.Math.PI / 360.0) * depth;
            float x = Dot(d, right) / (halfHeight * 1280f / 720f), y = Dot(d, up) / halfHeight;
            if (System.Math.Abs(x) > 1f || System.Math.Abs(y) > 1f) return PointF.Empty;
            return new PointF(640f * (1f + x), 360f * (1f - y));
        }

        private static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        private static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }

    public class CustomSprite
    {
        private readonly string _file;
        public PointF Position;
        public SizeF Size;
        public Color Color;

        public CustomSprite(string file, SizeF size, PointF position, Color color, float rotation, bool centered)
        {
            // Loading the texture fails without its file.
            if (!File.Exists(file)) throw new FileNotFoundException("Texture not found", file);
            _file = file;
            Size = size;
            Position = position;
            Color = color;
        }

        public void ScaledDraw()
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "{0} sprite {1} at {2:0.0},{3:0.0} size {4:0.0} argb {5},{6},{7},{8}", Game.GameTime,
                Path.GetFileName(_file), Position.X, Position.Y, Size.Width, Color.A, Color.R, Color.G, Color.B));
        }
    }
}
