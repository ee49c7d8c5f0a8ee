using System;
using System.Diagnostics;
using System.IO;
using System.Text;

// Runs a program the way its user does: the example host with the program's own flags, an input script and a
// fresh persistent-data folder, against the services stand-in (started by .ci/run, see README).
public static class Host
{
    public static readonly string Root = FindRoot();
    public static string Store => Environment.GetEnvironmentVariable("SERVICES_STORE") ?? Path.Combine(Path.GetTempPath(), "services-store");

    public class Run
    {
        public int Code;
        public string Out, Dir;
        // the headless screen written by a `shot` line or -shot
        public string Screen(string name = "screen.txt") { var p = Path.Combine(Dir, name); return File.Exists(p) ? File.ReadAllText(p) : ""; }
    }

    public static string NewDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "jobtest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d); return d;
    }

    // app: "viewer" or "practice"; args: the program's flags, in which {dir} stands for the run's folder;
    // input: input-script lines (`<frame> <action> <args>`), `{dir}` likewise. dir: reuse a folder (a restart).
    public static Run Start(string app, string args, string input = null, string dir = null, int timeoutSec = 150)
    {
        dir ??= NewDir();
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = dir };
        psi.ArgumentList.Add(Path.Combine(Root, "example", "bin", Build, "net10.0", "Example.dll"));
        psi.ArgumentList.Add(app);
        foreach (var a in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) psi.ArgumentList.Add(a.Replace("{dir}", dir));
        psi.Environment["UNITY_PERSISTENT"] = Path.Combine(dir, "data");
        psi.Environment["UNITY_DATA"] = Path.Combine(Root, "stubs", "data");
        if (input != null)
        {
            File.WriteAllText(Path.Combine(dir, "input.txt"), input.Replace("{dir}", dir));
            psi.Environment["UNITY_INPUT"] = Path.Combine(dir, "input.txt");
        }
        var sb = new StringBuilder();
        using var p = Process.Start(psi);
        p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
        p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        if (!p.WaitForExit(timeoutSec * 1000)) { p.Kill(true); p.WaitForExit(); lock (sb) sb.AppendLine("[test] killed after " + timeoutSec + " s"); }
        p.WaitForExit();
        return new Run { Code = p.HasExited ? p.ExitCode : -1, Out = sb.ToString(), Dir = dir };
    }

    // a replay served by the services stand-in for `code`
    public static void Serve(string code, ReplayWriter w, string recordingId = null)
    {
        var d = Path.Combine(Store, "replays"); Directory.CreateDirectory(d);
        File.WriteAllBytes(Path.Combine(d, code + ".bin"), w.Bytes());
        if (recordingId != null) File.WriteAllText(Path.Combine(d, code + ".id"), recordingId);
    }

    // a file in the services stand-in's store (stats/<code>.json, versions.json, ...)
    public static void StoreFile(string path, string text)
    {
        var f = Path.Combine(Store, path); Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, text);
    }

#if DEBUG
    const string Build = "Debug";
#else
    const string Build = "Release";
#endif

    static string FindRoot()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "example", "Example.csproj"))) return d.FullName;
        throw new DirectoryNotFoundException("repo root");
    }
}
