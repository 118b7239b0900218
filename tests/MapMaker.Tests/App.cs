using System.Diagnostics;
using Xunit;

// The tests share one display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MapMaker.Tests;

// The built MapMaker.exe, started under mono as a user would, in a temp folder of its own
// (its HOME, so Mono's ApplicationData is HOME/.config, and the file it writes its address to).
sealed class App : IDisposable
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/MapMaker.exe");
    public static readonly HttpClient Http = new HttpClient();
    public readonly string Dir = Directory.CreateTempSubdirectory("mapmaker-").FullName;
    public string Home => Path.Combine(Dir, "home");
    public string Settings(string name) => Path.Combine(Home, ".config", name);
    public Process Proc;
    public string Url;

    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "src/MapMaker.csproj")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

    // A copy of the built program in Dir/app, for the tests that may replace it.
    public string Copy()
    {
        string app = Directory.CreateDirectory(Path.Combine(Dir, "app")).FullName;
        foreach (string f in Directory.GetFiles(Path.GetDirectoryName(Exe))) File.Copy(f, Path.Combine(app, Path.GetFileName(f)));
        return Path.Combine(app, "MapMaker.exe");
    }

    // Starts exe and waits for the address it writes to -urlfile (a restarted copy writes it too).
    public App Start(string exe, string args, string programFiles = null)
    {
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        string urlFile = Path.Combine(Dir, "url.txt");
        var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args} \"-urlfile={urlFile}\"") { UseShellExecute = false };
        psi.Environment["HOME"] = Home;
        psi.Environment["MONO_IOMAP"] = "all";
        psi.Environment["ProgramFiles"] = programFiles ?? Path.Combine(Dir, "none");
        Proc = Process.Start(psi);
        for (int i = 0; i < 300 && Url == null; i++)
        {
            Thread.Sleep(100);
            string written = File.Exists(urlFile) ? File.ReadAllText(urlFile) : "";
            if (written.Length > 0) Url = written;
        }
        Assert.NotNull(Url);
        return this;
    }

    public string At(string path) => Url.Replace("/?", path + "?");

    public static string Run(string file, string args)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    // Clicks the Mono button, dialog field or window whose X window name matches.
    public static string Window(string name) => Run("xdotool", $"search --sync --name \"{name}\"").Split('\n')[0];
    public static void Click(string name) => Run("xdotool", $"mousemove --window {Window(name)} 5 5 click 1");
    // Answers the dialog: types the path and presses Return, or presses Escape when path is null.
    public static void Answer(string title, string path)
    {
        string w = Window(title);
        Run("xdotool", $"windowfocus --sync {w}");
        if (path != null) Run("xdotool", $"type --delay 20 \"{path}\"");
        Run("xdotool", "key " + (path != null ? "Return" : "Escape"));
    }

    public void Dispose()
    {
        Run("pkill", $"-f \"{Dir}\"");
        Proc?.WaitForExit(5000);
        try { Directory.Delete(Dir, true); } catch { }
    }
}
