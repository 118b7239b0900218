/*
 * Runs the program without opening a browser and checks its HTTP server through App.Http. A
 * request only gets the page when it carries both the key in app.Url and the expected Host header.
 * A second test starts the program with a fake chrome.exe in the folder it searches and follows
 * its small window: it launches the editor, launches it again on request, then quits cleanly.
 */
using System.Net;
using Xunit;

namespace MapMaker.Tests;

public class ServeTests
{
    static async Task<HttpStatusCode> Status(HttpRequestMessage request) => (await App.Http.SendAsync(request)).StatusCode;

    [Fact]
    public async Task Starts_and_serves_the_page_only_with_its_key_and_host()
    {
        using var app = new App().Start(App.Exe, "-noupdate -nobrowser");
        // The full app.Url, key included, is the only form that returns 200.
        var page = await App.Http.GetAsync(app.Url);
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        string html = await page.Content.ReadAsStringAsync();
        Assert.Contains("<title>Map Maker 1.0.1</title>", html);
        // The version placeholder must be replaced in the served page, not left in it.
        Assert.DoesNotContain("<!--VERSION-->", html);

        // Adding one character to the key is enough for the server to refuse the request.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(new HttpRequestMessage(HttpMethod.Get, app.Url + "0")));
        var otherHost = new HttpRequestMessage(HttpMethod.Get, app.Url);
        // Same port, but "localhost" as the host, is still refused.
        otherHost.Headers.Host = "localhost:" + new Uri(app.Url).Port;
        Assert.Equal(HttpStatusCode.Forbidden, await Status(otherHost));
        Assert.Equal(HttpStatusCode.NotFound, await Status(new HttpRequestMessage(HttpMethod.Get, app.At("/nothing"))));
        // A POST to the save endpoint with no body is rejected as malformed.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(new HttpRequestMessage(HttpMethod.Post, app.At("/api/save"))));
    }

    [Fact]
    public void The_small_window_opens_the_editor_and_quits()
    {
        // Created without Start, so Dir exists for the fake Chrome before the program runs.
        using var app = new App();
        // A chrome.exe that records how it was called, where OpenEditor looks for Chrome.
        string chrome = Path.Combine(app.Dir, "pf/Google/Chrome/Application/chrome.exe"), calls = Path.Combine(app.Dir, "calls.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(chrome));
        // The script appends its arguments as one line per call, so the line count equals the
        // number of launches.
        File.WriteAllText(chrome, $"#!/bin/sh\necho \"$@\" >> \"{calls}\"\n");
        App.Run("chmod", $"+x \"{chrome}\"");
        app.Start(App.Exe, "-noupdate", Path.Combine(app.Dir, "pf"));

        string[] Calls() => File.Exists(calls) ? File.ReadAllLines(calls) : new string[0];
        // Polls for up to 10 s (100 tries × 100 ms) for the first launch.
        for (int i = 0; i < 100 && Calls().Length < 1; i++) Thread.Sleep(100);
        Assert.Contains("--app=" + app.Url, Assert.Single(Calls()));
        App.Click("^Show the editor$");
        for (int i = 0; i < 100 && Calls().Length < 2; i++) Thread.Sleep(100);
        Assert.Equal(2, Calls().Length);
        App.Click("^Quit$");
        Assert.True(app.Proc.WaitForExit(10000));
        // Quit must end the process within 10 s and with exit code 0.
        Assert.Equal(0, app.Proc.ExitCode);
    }
}
