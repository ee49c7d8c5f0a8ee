// Stand-in for the Unity engine (headless): Application (paths from env vars, Quit), Debug and PlayerPrefs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public static class Application
    {
        static string _persistent;

        /// <summary>
        /// Without UNITY_DATA, this is the folder named Data under the current directory, worked
        /// out again at each read. In Unity, dataPath is the player's own data folder, fixed by
        /// where it is installed.
        /// </summary>
        public static string dataPath => Environment.GetEnvironmentVariable("UNITY_DATA") is string d && d != ""
            ? Path.GetFullPath(d) : Path.GetFullPath("Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        /// <summary>
        /// The path comes from UNITY_PERSISTENT, or else a unity-standin folder under the user's
        /// home. It is created if missing and kept after the first read, unlike Unity, where the
        /// folder comes from the company and product names.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                if (_persistent != null) return _persistent;
                var p = Environment.GetEnvironmentVariable("UNITY_PERSISTENT");
                if (string.IsNullOrEmpty(p))
                    p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "unity-standin");
                p = Path.GetFullPath(p);
                Directory.CreateDirectory(p);
                return _persistent = p;
            }
        }

        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;

        public static int targetFrameRate { internal get; set; } = -1;

        public static void Quit() => Engine.Quit(0);
        public static void Quit(int exitCode) => Engine.Quit(exitCode);

        /// <summary>
        /// Only logs the URL, whereas Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("[OpenURL] " + url);
    }

    public static class Debug
    {
        public static void Log(object message) => Write(Console.Out, message);
        public static void LogWarning(object message) => Write(Console.Out, message);
        internal static void LogError(object message) => Write(Console.Error, message);
        internal static void LogException(Exception e) => Write(Console.Error, e);

        static void Write(TextWriter w, object message)
        {
            w.WriteLine(message?.ToString() ?? "Null");
            w.Flush();
        }
    }

    // Kept in prefs.txt in persistentDataPath: one "key<TAB>kind<TAB>value" line each (kind i, f or s).
    public static class PlayerPrefs
    {
        static Dictionary<string, (char kind, string value)> _all;

        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.txt");

        static Dictionary<string, (char kind, string value)> All
        {
            get
            {
                if (_all != null) return _all;
                _all = new Dictionary<string, (char, string)>();
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        var p = line.Split('\t');
                        if (p.Length == 3 && p[1].Length == 1) _all[Unescape(p[0])] = (p[1][0], Unescape(p[2]));
                    }
                return _all;
            }
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }

        static CultureInfo Inv => CultureInfo.InvariantCulture;

        public static void SetInt(string key, int value) => All[key] = ('i', value.ToString(Inv));
        public static void SetFloat(string key, float value) => All[key] = ('f', value.ToString("R", Inv));
        public static void SetString(string key, string value) => All[key] = ('s', value ?? "");

        public static int GetInt(string key, int defaultValue = 0) =>
            All.TryGetValue(key, out var v) && v.kind == 'i' ? int.Parse(v.value, Inv) : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) =>
            All.TryGetValue(key, out var v) && v.kind == 'f' ? float.Parse(v.value, Inv) : defaultValue;
        public static string GetString(string key, string defaultValue = "") =>
            All.TryGetValue(key, out var v) && v.kind == 's' ? v.value : defaultValue;

        public static void Save()
        {
            if (_all == null) return;
            var sb = new StringBuilder();
            foreach (var kv in _all) sb.Append(Escape(kv.Key)).Append('\t').Append(kv.Value.kind).Append('\t').Append(Escape(kv.Value.value)).Append('\n');
            File.WriteAllText(FilePath, sb.ToString());
        }
    }
}
