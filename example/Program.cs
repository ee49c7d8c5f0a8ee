// The host's part, what the Unity player does with the scene file: a main camera and the app's GameObject,
// then the frame loop until Application.Quit.
// Usage: Example viewer|practice [program flags]
using System;
using System.IO;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0 || args[0] != "viewer" && args[0] != "practice")
        {
            Console.Error.WriteLine("usage: Example viewer|practice [flags]");
            return 2;
        }
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("UNITY_DATA")) && FindData() is string data)
            Environment.SetEnvironmentVariable("UNITY_DATA", data);

        var cam = new GameObject("Main Camera");
        cam.tag = "MainCamera";
        cam.transform.position = new Vector3(0, 1, -10);
        cam.AddComponent<Camera>();

        if (args[0] == "viewer") new GameObject("ViewerApp").AddComponent<ViewerApp>();
        else new GameObject("PracticeApp").AddComponent<PracticeApp>();
        return Engine.Run();
    }

    // The repo's stubs/data, looked for above the executable's folder and the current folder.
    static string FindData()
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "stubs", "data")))
                    return Path.Combine(d.FullName, "stubs", "data");
        return null;
    }
}
