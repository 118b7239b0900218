using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace MapMaker.Tests;

// The program's built-in update.cfg points it at 127.0.0.1:8642, where these tests put a server.
public class UpdateTests
{
    static readonly string Newer = Path.Combine(AppContext.BaseDirectory, "v5/MapMaker.exe");

    static string Sha(string file) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
    static Task<string> Page(App app) => App.Http.GetStringAsync(app.Url);

    // The update server's stand-in, offering the newer build as build 5; it prints a line once it listens.
    static Process StandIn()
    {
        string dll = Path.Combine(App.Root, "stubs/UpdateServer/bin/Debug/net10.0/UpdateServer.dll");
        var p = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" 8642 \"{Newer}\" 5") { UseShellExecute = false, RedirectStandardOutput = true });
        p.StandardOutput.ReadLine();
        return p;
    }

    [Fact]
    public async Task Updates_itself_and_restarts_as_the_newer_build()
    {
        using var server = StandIn();
        try
        {
            using var app = new App();
            string exe = app.Copy();
            app.Start(exe, "-nobrowser");
            Assert.Contains("<title>Map Maker 1.0.5</title>", await Page(app));
            Assert.Equal(Sha(Newer), Sha(exe));
            Assert.False(File.Exists(exe + ".old"));
            Assert.Equal("5 " + Sha(Newer), File.ReadAllText(app.Settings("VantageMapMaker.ver")));
        }
        finally { server.Kill(); }
    }

    // Each case must leave the copy as it was and start it as 1.0.1.
    static async Task StaysAsItWas(string args, bool publisher)
    {
        using var app = new App();
        string exe = app.Copy(), sha = Sha(exe);
        if (publisher) File.WriteAllText(Directory.CreateDirectory(Path.Combine(app.Dir, "Publisher")).FullName + "/VantagePublisher.exe", "");
        app.Start(exe, args);
        Assert.Contains("<title>Map Maker 1.0.1</title>", await Page(app));
        Assert.Equal(sha, Sha(exe));
    }

    [Fact]
    public async Task Refuses_a_bad_signature_a_Publisher_beside_it_and_noupdate()
    {
        // A server that offers the newer build as the stand-in does, but with a signature that is not its.
        byte[] exe = File.ReadAllBytes(Newer), info = Encoding.ASCII.GetBytes($"mapmaker 5 {Sha(Newer)} {exe.Length}\n");
        using (var own = new HttpListener())
        {
            own.Prefixes.Add("http://127.0.0.1:8642/");
            own.Start();
            _ = Task.Run(() =>
            {
                while (own.IsListening)
                {
                    var c = own.GetContext();
                    c.Response.OutputStream.Write(c.Request.Url.AbsolutePath switch { "/mapmaker/info" => info, "/mapmaker/exe" => exe, _ => new byte[256] });
                    c.Response.Close();
                }
            });
            await StaysAsItWas("-nobrowser", false);
        }
        using var server = StandIn();
        try
        {
            await StaysAsItWas("-nobrowser", true);
            await StaysAsItWas("-nobrowser -noupdate", false);
        }
        finally { server.Kill(); }
    }
}
