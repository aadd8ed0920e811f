// Stand-in for Unity's platform services: Debug (to standard output), Cursor, Screen, SystemInfo,
// Application.Quit, and PlayerPrefs kept in a file under $HOME.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class Debug
    {
        static readonly object _lock = new object();
        static void Write(string s) { lock (_lock) Console.Out.WriteLine(s); }
        public static void Log(object message) => Write(message?.ToString());
        public static void LogWarning(object message) => Write("Warning: " + message);
        public static void LogError(object message) => Write("Error: " + message);
        public static void LogException(Exception e) => Write("Exception: " + e);
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static partial class Cursor
    {
        public static CursorLockMode lockState = CursorLockMode.None;
        public static bool visible = true;
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public static partial class Screen
    {
        public static Resolution currentResolution { get; internal set; } = new Resolution { width = 1920, height = 1080 };
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    public static partial class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.OpenGLCore;
    }

    public static partial class Application
    {
        /// <summary>Ends the loop; the program then exits.</summary>
        public static void Quit() => EngineLoop.Quit();
    }

    /// <summary>A real store: one "key\ttype\tvalue" line each, in $HOME/.playerprefs, written by Save.</summary>
    public static partial class PlayerPrefs
    {
        static Dictionary<string, object> _values;
        static string FilePath => Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".playerprefs");
        static Dictionary<string, object> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                    foreach (var parts in File.ReadAllLines(FilePath).Select(l => l.Split('\t')).Where(p => p.Length == 3))
                        _values[parts[0]] = parts[1] == "f" ? float.Parse(parts[2], CultureInfo.InvariantCulture) : parts[1] == "i" ? int.Parse(parts[2]) : (object)parts[2];
                return _values;
            }
        }
        public static float GetFloat(string key, float def = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : def;
        public static int GetInt(string key, int def = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : def;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetInt(string key, int value) => Values[key] = value;
        /// <summary>
        /// Only this call writes the file. Unity also saves PlayerPrefs to disk by itself when the
        /// application quits.
        /// </summary>
        public static void Save() => File.WriteAllLines(FilePath, Values.Select(p =>
            $"{p.Key}\t{(p.Value is float ? "f" : p.Value is int ? "i" : "s")}\t{Convert.ToString(p.Value, CultureInfo.InvariantCulture)}"));
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, OpenGLCore = 17, Vulkan = 21 }
}
