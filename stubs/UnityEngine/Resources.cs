// Stand-in for the Unity engine (headless): Resources, read from the data folder's Resources/ directory.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        // TextAsset from .json/.txt/.bytes, Texture2D from .png/.jpg; null when not there.
        public static Object Load(string path, Type systemTypeInstance)
        {
            var basePath = Path.Combine(Application.dataPath, "Resources", path);
            if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
                foreach (var ext in new[] { ".json", ".txt", ".bytes" })
                    if (File.Exists(basePath + ext)) return new TextAsset(File.ReadAllBytes(basePath + ext)) { name = Path.GetFileName(path) };
            if (systemTypeInstance.IsAssignableFrom(typeof(Texture2D)))
                foreach (var ext in new[] { ".png", ".jpg" })
                    if (File.Exists(basePath + ext))
                    {
                        var tex = new Texture2D(2, 2);
                        if (!tex.LoadImage(File.ReadAllBytes(basePath + ext))) return null;
                        tex.name = Path.GetFileName(path);
                        return tex;
                    }
            return null;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!builtin.TryGetValue(path, out var o))
            {
                // Only a Font is made here, for any path; other types give null, and that null is
                // cached for the path, whereas Unity also serves built-in assets such as the
                // Cube.fbx mesh.
                if (typeof(T) == typeof(Font)) o = new Font { name = Path.GetFileNameWithoutExtension(path) };
                builtin[path] = o;
            }
            return o as T;
        }
    }
}
