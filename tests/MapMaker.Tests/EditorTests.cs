/*
 * Checks the map editor end to end: a headless Chromium loads the page the running program serves,
 * and the tests drive it with mouse, keyboard and script. Saving and opening go through the
 * program's own file dialogs, which App.Answer fills in. Every dialog step uses Through, which
 * clears the message line first and then waits for a new message, so each assertion reads the
 * reply to its own click. The settings file written by a save is what lets a later unnamed save
 * default to the same folder.
 */
using System.Text.Json;
using PuppeteerSharp;
using PuppeteerSharp.Input;
using Xunit;

namespace MapMaker.Tests;

// The editor page, driven in Chromium; the program's own Save and Open dialogs answered with xdotool.
public class EditorTests
{
    /// <summary>
    /// Both titles start with ^, so they match dialog titles that begin with these words.
    /// </summary>
    const string SaveDialog = "^Export the map", OpenDialog = "^Open a map";

    static async Task<(IBrowser, IPage)> Editor(App app)
    {
        // Uses a fixed Chromium path. The flags let it run without a sandbox or GPU and keep it
        // from making background network calls during the test.
        var browser = await Puppeteer.LaunchAsync(new LaunchOptions { ExecutablePath = "/usr/bin/chromium", Headless = true,
            Args = new[] { "--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update" } });
        var page = await browser.NewPageAsync();
        await page.GoToAsync(app.Url);
        return (browser, page);
    }

    static Task<string> Text(IPage page, string id) => page.EvaluateExpressionAsync<string>($"document.getElementById('{id}').textContent");

    // Clicks a button of the page, answers the dialog it opens, and waits for the page's message.
    static async Task<string> Through(IPage page, string button, string dialog, string path)
    {
        // Clearing the message first makes the wait below fire only on the reply to this click,
        // not on an older message.
        await page.EvaluateExpressionAsync("document.getElementById('msg').textContent = ''");
        await page.ClickAsync(button);
        App.Answer(dialog, path);
        // Matches text that ends in a character other than a dot, optionally followed by one dot,
        // so "The map was not saved." matches. Empty text does not match, and neither does text
        // ending in an ellipsis such as "Saving...".
        await page.WaitForFunctionAsync("() => /[^.]\\.?$/.test(document.getElementById('msg').textContent)");
        return await Text(page, "msg");
    }

    [Fact]
    public async Task Edits_a_map_and_saves_it_through_the_program()
    {
        using var app = new App().Start(App.Exe, "-noupdate -nobrowser");
        var (browser, page) = await Editor(app);
        // Disposed in reverse order, so the browser closes before the program stops.
        await using var _ = browser;
        // The cell x=3, z=5 of the unturned view: its middle, on the canvas.
        var at = await page.EvaluateExpressionAsync<double[]>("(r => [r.left + 450 - 48, r.top + 200 + 108])(document.getElementById('view').getBoundingClientRect())");
        // Two left clicks and one right click on the same cell leave a single block, which the
        // saved file shows at y=0.
        await page.Mouse.ClickAsync((decimal)at[0], (decimal)at[1]);
        await page.Mouse.ClickAsync((decimal)at[0], (decimal)at[1]);
        await page.Mouse.ClickAsync((decimal)at[0], (decimal)at[1], new ClickOptions { Button = MouseButton.Right });
        Assert.Equal("1 block", await Text(page, "count"));
        await page.TypeAsync("#name", "arena");

        string path = Path.Combine(app.Dir, "arena.vmap");
        Assert.Equal("Saved to " + path, await Through(page, "#save", SaveDialog, path));
        using (var map = JsonDocument.Parse(File.ReadAllText(path)))
        {
            Assert.Equal("arena", map.RootElement.GetProperty("name").GetString());
            var block = Assert.Single(map.RootElement.GetProperty("blocks").EnumerateArray());
            Assert.Equal((3, 0, 5, "block"), (block.GetProperty("x").GetInt32(), block.GetProperty("y").GetInt32(), block.GetProperty("z").GetInt32(), block.GetProperty("kind").GetString()));
        }
        // The settings file holds the folder of the last save, which is what the unnamed save
        // below relies on.
        Assert.Equal(app.Dir, File.ReadAllText(app.Settings("VantageMapMaker.txt")));

        // A null answer leaves the dialog without a path. The check that follows shows no second
        // .vmap was written.
        Assert.Equal("The map was not saved.", await Through(page, "#save", SaveDialog, null));
        Assert.Single(Directory.GetFiles(app.Dir, "*.vmap"));

        // With no name the dialog proposes my_map.vmap, in the folder used last.
        await page.EvaluateExpressionAsync("document.getElementById('name').value = ''");
        Assert.Equal("Saved to " + Path.Combine(app.Dir, "my_map.vmap"), await Through(page, "#save", SaveDialog, ""));
    }

    [Fact]
    public async Task Opens_a_map_through_the_program()
    {
        using var app = new App().Start(App.Exe, "-noupdate -nobrowser");
        var (browser, page) = await Editor(app);
        await using var _ = browser;
        string map = Path.Combine(app.Dir, "three.vmap"), other = Path.Combine(app.Dir, "notes.vmap");
        // Three entries, one of them a spawn; the count below shows that the spawn is counted as a
        // block.
        File.WriteAllText(map, "{\"name\":\"three\",\"blocks\":[{\"x\":0,\"y\":0,\"z\":0,\"kind\":\"block\"},{\"x\":0,\"y\":1,\"z\":0,\"kind\":\"spawn\"},{\"x\":15,\"y\":0,\"z\":15,\"kind\":\"block\"}]}");
        File.WriteAllText(other, "not a map");

        Assert.Equal("Opened three.", await Through(page, "#open", OpenDialog, map));
        Assert.Equal("three", await page.EvaluateExpressionAsync<string>("document.getElementById('name').value"));
        Assert.Equal("3 blocks", await Text(page, "count"));

        Assert.Equal("Nothing was opened.", await Through(page, "#open", OpenDialog, null));
        Assert.Equal("That file is not a Map Maker map.", await Through(page, "#open", OpenDialog, other));
        // The failed open left the loaded map as it was.
        Assert.Equal("3 blocks", await Text(page, "count"));
    }
}
