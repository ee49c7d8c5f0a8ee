// Stand-in for the Unity engine (headless): Font, ScreenCapture and the headless screen (the GUI's draw record as text).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class Font : Object
    {
#pragma warning disable CS0067
        public static event Action<Font> textureRebuilt;
#pragma warning restore CS0067
        Material _material;
        internal Font() { }
        public Material material => _material ??= new Material(Shader.Find("GUI/Text Shader"));
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) => HeadlessScreen.Write(filename);
    }

    // The last Repaint's record: one line per drawn element, `<kind> x y w h <text>` in screen pixels.
    internal static class HeadlessScreen
    {
        internal static List<string> Last = new List<string>();

        internal static void Write(string path)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(path, Last);
        }
    }
}
