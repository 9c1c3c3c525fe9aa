using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each job of the launcher, driven through the start's scene and the engine stand-in's frame loop
public class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test has its own temporary folder, used as
    /// persistentDataPath and as the home of the data file and archives.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Console output is captured so tests can check what OpenURL and Quit print.
    /// </summary>
    readonly StringWriter output = new StringWriter();
    ServerUpdate launcher;

    public LauncherTests()
    {
        Console.SetOut(output);
        // Under this culture the canvas scale prints as "1,5", while the scale button texts still
        // parse through Scene.Build's invariant parsing.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // decimal comma
        Directory.CreateDirectory(dir + "/build");
        // This matches latestMyIslandsVersion, so a finished download counts as the latest
        // version; the same archive is copied for the Mac URL.
        File.WriteAllText(dir + "/build/version.data", "1.1");
        File.WriteAllText(dir + "/build/MyIslands.exe", "");
        ZipFile.CreateFromDirectory(dir + "/build", dir + "/game.zip");
        File.Copy(dir + "/game.zip", dir + "/mac.zip");
    }

    public void Dispose() => Directory.Delete(dir, true);

    // A new start of the launcher on its data, with the given changes, served by a file URL
    void Start(string changes = "{}", RuntimePlatform platform = RuntimePlatform.WindowsPlayer, string dataFile = "data.json")
    {
        JObject data = JObject.Parse(@"{launcherMessage: {messageTitle: 'News', messageContents: 'Hello', forceMessage: false},
            launcherLinks: {website: 'https://site', twitter: 'https://twitter', discord: 'https://discord', opensea: ''},
            launcherInfo: {urlWindows: 'DIR/game.zip?key=', urlMac: 'DIR/mac.zip?key=', useKey: true, forceLauncherUpdate: false,
            latestLauncherVersion: '1.0', enableDownloads: true, disableMessage: 'Closed', latestMyIslandsVersion: '1.1'}}".Replace("DIR", new Uri(dir).AbsoluteUri));
        // Merge overlays the changes on these defaults, so {launcherInfo: {enableDownloads:
        // false}} alters that key and keeps every other launcherInfo key.
        data.Merge(JObject.Parse(changes));
        File.WriteAllText(dir + "/data.json", data.ToString());

        // Resetting drops the previous scene's behaviours, coroutines and queued clicks, and makes
        // PlayerPrefs read the file again, so saved settings come back as they would for a new
        // launcher.
        Engine.Reset();
        Application.persistentDataPath = dir;
        Application.version = "1.0";
        Application.platform = platform;
        // Any dataFile other than data.json names a file that is never written, which the
        // network-error test relies on.
        launcher = Scene.Build(new Uri(dir + "/" + dataFile).AbsoluteUri);
        // Waits until the launcher has written any text into Info.
        Until(() => Screen("Info") != "");
    }

    static void Until(Func<bool> done)
    {
        // At most 500 frames with 10 ms sleeps between them; on timeout it returns quietly, and
        // the assertion that follows reports the failure.
        for (int i = 0; i < 500 && !done(); i++)
        {
            Engine.Frame();
            Thread.Sleep(10);
        }
    }

    static void Click(string name)
    {
        Scene.Click(name);
        // One frame runs the posted click; effects spread over more frames, such as downloads or
        // scale easing, need Until.
        Engine.Frame();
    }

    /// <summary>
    /// Null when the line is not on screen, whether inactive or absent, which the Assert.Null
    /// checks rely on.
    /// </summary>
    static string Screen(string line) => Scene.Screen().GetValueOrDefault(line);

    object Field(string name) => typeof(ServerUpdate).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(launcher);

    /// <summary>
    /// Order compares with the current culture, so "data" sorts before "MyIslands.exe", which an
    /// ordinal order would put first.
    /// </summary>
    string[] Contents() => Directory.GetFileSystemEntries(dir + "/contents").Select(Path.GetFileName).Order().ToArray();

    [Fact]
    public void StartShowsTheVersionMakesTheContentsFolderAndHidesAdminRightsOnOSX()
    {
        Start();
        Assert.Equal("Launcher v1.0", Screen("Version"));
        Assert.True(Directory.Exists(dir + "/contents"));
        Assert.Equal("1x (bold)", Screen("Scale_1x"));
        Assert.Equal("[ ]", Screen("AllowAdminRights"));

        Start(platform: RuntimePlatform.OSXPlayer);
        Assert.Null(Screen("AllowAdminRights"));
    }

    [Fact]
    public void FetchShowsTheMessageAndChoosesTheDownloadURLByPlatformWithTheKey()
    {
        Start();
        Assert.Equal("News", Screen("Tab_Top"));
        Assert.Equal("Hello", Screen("Description"));
        Assert.EndsWith("/game.zip?key=YOUR_API_KEY", (string)Field("downloadURL"));

        Start(platform: RuntimePlatform.OSXPlayer);
        Assert.EndsWith("/mac.zip?key=YOUR_API_KEY", (string)Field("downloadURL"));
    }

    [Fact]
    public void UnreachableHostShowsANetworkError()
    {
        Start(dataFile: "missing.json");
        Assert.Equal("Network Error...", Screen("Info"));
        Click("Messages");
        Assert.Equal("NETWORK ERROR", Screen("Tab_Top"));
    }

    [Fact]
    public void InstalledVersionIsMissingLatestOrOutdated()
    {
        Start();
        Assert.Equal("No Version Installed", Screen("Info"));
        Assert.Equal("DOWNLOAD v1.1", Screen("Download"));

        File.WriteAllText(dir + "/contents/version.data", "1.1");
        Start();
        Assert.Equal("Lastest Version Installed (v1.1)", Screen("Info"));
        Assert.Equal("[button]", Screen("Play"));
        File.WriteAllText(dir + "/contents/version.data", "1.0");
        Start();
        Assert.Equal("Update Found!", Screen("Info"));
        Assert.Equal("DOWNLOAD v1.1", Screen("Download"));
    }

    [Fact]
    public void OlderLauncherIsShownTheUpdateThatOpensTheLaunchersPage()
    {
        // A latest version of '2' against the app's version 1.0 makes the update window show, with
        // its End text naming v2.
        Start("{launcherInfo: {latestLauncherVersion: '2'}}");
        Assert.Equal("to download v2", Screen("End"));

        Click("UpdateLauncher");
        Assert.Contains("Opening URL: https://launcher-host.example/myislands/", output.ToString());
    }

    [Fact]
    public void ForcedLauncherUpdateHidesInfoPlayAndDownload()
    {
        Directory.CreateDirectory(dir + "/contents");
        File.WriteAllText(dir + "/contents/version.data", "1.1");
        Start("{launcherInfo: {latestLauncherVersion: '2.0', forceLauncherUpdate: true}}");
        Engine.Frame();
        Assert.Equal("DOWNLOAD LAUNCHER v2.0", Screen("DownloadLauncher"));
        Assert.Null(Screen("Info"));
        Assert.Null(Screen("Play"));
    }

    [Fact]
    public void DownloadReplacesTheContentsButSavedataWithTheGame()
    {
        Directory.CreateDirectory(dir + "/contents/savedata");
        Directory.CreateDirectory(dir + "/contents/old");
        File.WriteAllText(dir + "/contents/old.txt", "");
        Start("{launcherInfo: {urlWindows: 'file:///none'}}");
        Click("Download");
        Until(() => Screen("Download") != null);
        Assert.Equal("Network Error...", Screen("Info"));
        Assert.Contains("old.txt", Contents());
        // A second start with the working URL replaces everything except savedata.
        Start();
        Click("Download");
        Until(() => Screen("Play") != null);
        Assert.Equal("Lastest Version Installed (v1.1)", Screen("Info"));
        Assert.Equal(new[] { "MyIslands.exe", "savedata", "version.data" }, Contents());
    }

    [Fact]
    public void DownloadOnOSXExtractsThroughUnzip()
    {
        // Adds 5000 empty entries under data/, so the extracted contents gain a data folder.
        using (ZipArchive zip = ZipFile.Open(dir + "/mac.zip", ZipArchiveMode.Update))
            for (int i = 0; i < 5000; i++)
                zip.CreateEntry("data/" + i);
        Start(platform: RuntimePlatform.OSXPlayer);
        Click("Download");
        Until(() => Screen("Play") != null);
        Assert.Equal(new[] { "data", "MyIslands.exe", "version.data" }, Contents());
    }

    [Fact]
    public void DisabledDownloadsShowTheirMessage()
    {
        Start("{launcherInfo: {enableDownloads: false}}");
        Click("Download");
        Assert.Equal("Closed", Screen("Download"));
    }

    [Fact]
    public void PlayStartsTheGameAndQuitsWithRunasWhenAdminRightsAreAllowed()
    {
        Directory.CreateDirectory(dir + "/contents");
        File.WriteAllText(dir + "/contents/version.data", "1.1");
        // The game is a shell script that leaves a marker file beside itself, so this test needs a
        // Unix system; File.SetUnixFileMode throws on Windows.
        File.WriteAllText(dir + "/contents/MyIslands.exe", "#!/bin/sh\ntouch \"$0.started\"\n");
        File.SetUnixFileMode(dir + "/contents/MyIslands.exe", UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Start();
        Click("Play");
        Until(() => File.Exists(dir + "/contents/MyIslands.exe.started"));
        Assert.True(File.Exists(dir + "/contents/MyIslands.exe.started"));
        Assert.True(Engine.quit);

        // Engine.quit only stops Main's loop, so the scene still takes clicks after Play has quit
        // the launcher; proc is then read back for its verb.
        Click("AllowAdminRights");
        Click("Play");
        Assert.Equal("runas", ((Process)Field("proc")).StartInfo.Verb);
    }

    [Fact]
    public void LinkIsOpenedUnlessBlank()
    {
        Start();
        Click("Link_Website");
        Click("Link_OpenSea");
        // The whole output is this one line, because the blank OpenSea link opens nothing.
        Assert.Equal("Opening URL: https://site" + Environment.NewLine, output.ToString());
    }

    [Fact]
    public void AdminRightsAreRestoredAtTheNextStart()
    {
        Start();
        Click("AllowAdminRights");
        Start();
        Assert.Equal("[x]", Screen("AllowAdminRights"));
    }

    [Fact]
    public void ScaleIsEasedToTheChosenButtonAndRestoredAtTheNextStart()
    {
        Start();
        Click("Scale_1.5x");
        Assert.Equal("1.5x (bold)", Screen("Scale_1.5x"));
        Assert.Equal("1x", Screen("Scale_1x"));
        // The scale eases over several frames, so the test waits for the final value.
        Until(() => Screen("Canvas scale") == "1,5");
        Assert.Equal("1,5", Screen("Canvas scale"));

        Start();
        Assert.Equal("1,5", Screen("Canvas scale"));
        Assert.Equal("1.5x (bold)", Screen("Scale_1.5x"));
    }

    [Fact]
    public void MessageWindowClosedWithItsToggleStaysShutUntilReenabled()
    {
        Start();
        Click("MessagesEnabled");
        Click("Close");
        Assert.Null(Screen("Description"));

        Start();
        Assert.Null(Screen("Description"));
        // Reopening the window and turning the toggle back on makes it show again at the next
        // start.
        Click("Messages");
        Click("MessagesEnabled");
        Click("Close");

        Start();
        Assert.Equal("Hello", Screen("Description"));
    }

    [Fact]
    public void ForcedMessageIsShownThoughMessagesAreOff()
    {
        Start();
        Click("MessagesEnabled");
        Click("Close");
        Start("{launcherMessage: {forceMessage: true}}");
        Assert.Equal("Hello", Screen("Description"));
    }

    [Fact]
    public void ClearPlayerPrefsForgetsTheSettings()
    {
        Start();
        Click("Scale_2x");
        // No object has this name, so Scene.Click falls through to the launcher's context-menu
        // item.
        Click("Clear Player Prefs");
        Start();
        Assert.Equal("1x (bold)", Screen("Scale_1x"));
        Assert.Equal("1", Screen("Canvas scale"));
    }
}
