// Stands in for the game engine's value types, textures, screen, application, log and machine info.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero
        {
            get { return new Vector2(0, 0); }
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white
        {
            get { return new Color(1, 1, 1, 1); }
        }
    }

    public class Texture : Object
    {
    }

    // Holds the downloaded bytes as they came; nothing decodes or draws them.
    public sealed class Texture2D : Texture
    {
        internal byte[] Data;

        /// <summary>
        /// Width and height are ignored in this stub, and the texture has no size, unlike Unity,
        /// whose constructor makes a texture of that size.
        /// </summary>
        public Texture2D(int width, int height)
        {
        }
    }

    public static class Screen
    {
        /// <summary>
        /// This stub gives a fixed 1024 by 600 screen, unlike Unity, where Screen.width and
        /// Screen.height give the current window's size in pixels and can change while running.
        /// </summary>
        public const int width = 1024;
        public const int height = 600;
    }

    public static class Application
    {
        // There is no browser here, so the address is printed.
        public static void OpenURL(string url)
        {
            Engine.Print("OpenURL: " + url);
        }

        public static void Quit()
        {
            Engine.Quit();
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Engine.Print(Convert.ToString(message));
        }

        public static void LogError(object message)
        {
            Engine.Print("ERROR: " + message);
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }

    // Reads this machine; there is no graphics device, and the graphics fields say so.
    public static class SystemInfo
    {
        public static string operatingSystem
        {
            get
            {
                string _name = Field("/etc/os-release", "PRETTY_NAME", '=');
                return _name == null ? Environment.OSVersion.ToString() : _name.Trim('"') + " (" + Environment.OSVersion + ")";
            }
        }

        public static string processorType
        {
            get { return Field("/proc/cpuinfo", "model name", ':') ?? "Unknown"; }
        }

        public static int processorCount
        {
            get { return Environment.ProcessorCount; }
        }

        // MemTotal is in kB.
        public static int systemMemorySize
        {
            get
            {
                string _total = Field("/proc/meminfo", "MemTotal", ':');
                long _kilobytes;
                return _total != null && long.TryParse(_total.Split(' ')[0], out _kilobytes) ? (int)(_kilobytes / 1024) : 0;
            }
        }

        public const string graphicsDeviceName = "No graphics device";
        public const string graphicsDeviceVendor = "None";
        public const int graphicsMemorySize = 0;
        public const int graphicsShaderLevel = 0;

        // The value of the first "KEY<separator>value" line of a system file, or null.
        private static string Field(string path, string key, char separator)
        {
            try
            {
                string _line = File.ReadLines(path).FirstOrDefault(l => l.Split(separator)[0].Trim() == key);
                return _line == null ? null : _line.Substring(_line.IndexOf(separator) + 1).Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public enum KeyCode
    {
        None = 0,
        Return = 13,
    }

    // The lower-case names are the engine's old ones, which the launcher uses.
    public enum EventType
    {
        mouseUp = 1,
        keyDown = 4,
        Repaint = 7,
        Used = 12,
    }
}
