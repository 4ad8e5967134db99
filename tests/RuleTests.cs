using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;
using Xunit;

/// <summary>Hears what UserInfo tells the "GUI" object, as MainInterface does.</summary>
public class Replies : MonoBehaviour
{
    /// <summary>
    /// Shared by all tests and cleared by each test's constructor, so it holds only the replies of
    /// the running test.
    /// </summary>
    public static readonly List<string> Heard = new List<string>();

    /// <summary>
    /// Each failure reason is kept as sent, and a success is kept as the word "complete", so a test
    /// can compare one list.
    /// </summary>
    void OnLoginFail(string reason)
    {
        Heard.Add(reason);
    }

    void OnLoginComplete()
    {
        Heard.Add("complete");
    }
}

/// <summary>
/// The rules the jobs rest on, run through the launcher's own classes in this process against the
/// server stand-in; coroutines are stepped by hand.
/// </summary>
public class RuleTests : IDisposable
{
    private readonly Harness _harness = new Harness();

    /// <summary>
    /// Runs once per process, so these objects are shared by every test.
    /// </summary>
    static RuleTests()
    {
        new GameObject("GUI").AddComponent<Replies>();
        new GameObject("Class Objects").AddComponent<ConfigMgr>();
    }

    public RuleTests()
    {
        // Both are set before ConfigMgr.Instance.Start, so it loads cfg.bin from this test's empty
        // working folder rather than a previous test's.
        Environment.SetEnvironmentVariable("LAUNCHER_SERVER_URL", _harness.Url);
        Environment.CurrentDirectory = _harness.Work;
        ConfigMgr.Instance.Start();
        Replies.Heard.Clear();
    }

    public void Dispose()
    {
        // Leaves the working folder before Dispose deletes it.
        Environment.CurrentDirectory = Path.GetTempPath();
        _harness.Dispose();
    }

    /// <summary>
    /// Each MoveNext runs the coroutine to its next yield. A yielded WWW is polled every 10 ms
    /// until it is done; any other yield is skipped at once.
    /// </summary>
    private static void Run(IEnumerator routine)
    {
        while (routine.MoveNext())
        {
            WWW _www = routine.Current as WWW;
            while (_www != null && !_www.isDone)
                Thread.Sleep(10);
        }
    }

    private static void Unreachable()
    {
        // Loopback port 1, where these tests expect no server to be listening.
        Environment.SetEnvironmentVariable("LAUNCHER_SERVER_URL", "http://127.0.0.1:1/");
    }

    /// <summary>
    /// Each case yields exactly one reply. Failures, including the banned account, leave
    /// HandlingLogin cleared and grant no role; alice succeeds without either role.
    /// </summary>
    [Theory]
    [InlineData("", "x", "Please enter username")]
    [InlineData("alice", "", "Please enter password")]
    [InlineData("alice", "wrong", "Incorrect Username or Password")]
    [InlineData("mallory", "mallory123", "Login Error: Account is banned.")]
    [InlineData("alice", "alice123", "complete")]
    public void LoginAnswers(string username, string password, string reply)
    {
        UserInfo _user = new UserInfo { Username = username, Password = password };
        Run(_user.Login());
        Assert.Equal(new[] { reply }, Replies.Heard);
        Assert.False(_user.HandlingLogin);
        Assert.False(_user.IsCreator || _user.IsTester);
    }

    [Fact]
    public void LoginTakesTheServersNameAndRoles()
    {
        // A name in the wrong case still logs in, and the server's spelling and member id replace
        // what was typed.
        UserInfo _user = new UserInfo { Username = "CAROL", Password = "carol123" };
        Run(_user.Login());
        Assert.Equal(new[] { "complete" }, Replies.Heard);
        Assert.Equal("carol", _user.Username);
        Assert.Equal("2", _user.MemberID);
        Assert.True(_user.IsCreator && _user.IsTester);
    }

    [Fact]
    public void LoginReportsAnUnreachableServer()
    {
        Unreachable();
        Run(new UserInfo { Username = "alice", Password = "alice123" }.Login());
        Assert.Equal(new[] { "Error Connecting To Server" }, Replies.Heard);
    }

    /// <summary>
    /// The rows cover no client folder, a zero date, two older dates of which only the later one is
    /// offered an update, and the current date, which needs neither an install nor an update.
    /// </summary>
    [Theory]
    [InlineData(false, "20260301", true, false)]
    [InlineData(true, "0", true, false)]
    [InlineData(true, "20251201", true, false)]
    [InlineData(true, "20260101", false, true)]
    [InlineData(true, "20260301", false, false)]
    public void VersionCheckChoosesInstallUpdateOrLaunch(bool installed, string date, bool install, bool update)
    {
        // A relative path, so the folder is made in this test's working folder.
        if (installed)
            Directory.CreateDirectory("client");
        ConfigMgr.Instance.Config.ClientVersionDate = date;
        VersionInfo _info = new VersionInfo("client", false);
        Run(_info.Load());
        Assert.Equal("1.1.0", _info.Version);
        Assert.Equal(installed, _info.CurrentInstallFound);
        Assert.Equal(install, _info.NeedsInstall);
        Assert.Equal(update, _info.NeedsUpdate);
    }

    [Fact]
    public void VersionCheckWithNoBuildListedFindsNone()
    {
        // The sample data lists no such build, so loading completes with an unknown version.
        VersionInfo _info = new VersionInfo("editor", true);
        Run(_info.Load());
        Assert.True(_info.NoVersionFound && _info.InfoLoaded);
        Assert.Equal("Unknown", _info.Version);
    }

    [Fact]
    public void NewsItemsAreUnescapedWithTheirLinks()
    {
        News _news = new News("client");
        Run(_news.GetNews());
        Assert.True(_news.IsLoaded && !_news.IsLoading);
        // Items with a nonzero ID carry no link title, while the item with ID 0 carries its link
        // title and its link with the escaped characters restored.
        Assert.Contains(_news.NewsItems, n => n.ID != 0 && n.Title == "Client 1.1.0 released" && n.LinkTitle == string.Empty);
        NewsItem _linked = _news.NewsItems.Single(n => n.ID == 0);
        Assert.Equal("Contest Rules", _linked.LinkTitle);
        Assert.Equal("http://www.launcher.example/contest?year=2026&kind=level", _linked.LinkURL);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void NewsFromAnUnreachableServerOrNoneListedIsAnEmptyList(bool unreachable)
    {
        // Both an unreachable server and an empty news file must end in a loaded, empty list.
        if (unreachable)
            Unreachable();
        else
            File.WriteAllText(Path.Combine(_harness.Data, "editor_news.txt"), string.Empty);
        News _news = new News("editor");
        Run(_news.GetNews());
        Assert.True(_news.IsLoaded && !_news.IsLoading);
        Assert.Empty(_news.NewsItems);
    }

    [Fact]
    public void SavedUsersAreUpdatedForgottenAndRemoved()
    {
        ConfigData _config = ConfigMgr.Instance.Config;
        // A second save under a name differing only in case replaces the first entry's password. A
        // save without Remember me clears the current login and adds no entry.
        _config.SaveLoginInfo("alice", "one", true);
        _config.SaveLoginInfo("ALICE", "two", true);
        _config.SaveLoginInfo("carol", "three", false);
        Assert.Equal(string.Empty, _config.Username);
        Assert.False(_config.RememberMe);

        // Forgetting the login is saved too; the saved users stay.
        ConfigMgr.Instance.Load();
        // Reloading from disk shows that the change was written to the file and not only kept in
        // memory.
        SerializedUserInfo _saved = Assert.Single(ConfigMgr.Instance.Config.SavedUsers);
        Assert.Equal("two", _saved.Password);
        Assert.Equal(string.Empty, ConfigMgr.Instance.Config.Username);
        Assert.False(ConfigMgr.Instance.Config.RememberMe);

        // A new instance with the same name and password is enough to remove the saved entry.
        ConfigMgr.Instance.Config.RemoveSavedUser(new SerializedUserInfo("alice", "two"));
        ConfigMgr.Instance.Load();
        Assert.Empty(ConfigMgr.Instance.Config.SavedUsers);
    }

    /// <summary>
    /// Writes a stream that names ConfigData but holds only these three fields, as a config saved
    /// without any version dates.
    /// </summary>
    [Serializable]
    private class OlderConfig : ISerializable
    {
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.SetType(typeof(ConfigData));
            info.AddValue("SavedUsers", new List<SerializedUserInfo> { new SerializedUserInfo("alice", "alice123") });
            info.AddValue("LastSavedLogin", new SerializedUserInfo("alice", "alice123"));
            info.AddValue("RememberMe", true);
        }
    }

    [Fact]
    public void ConfigFromAnOlderLauncherLoadsWithNoVersionDates()
    {
        using (FileStream _file = File.Create("cfg.bin"))
            new BinaryFormatter().Serialize(_file, new OlderConfig());
        ConfigMgr.Instance.Start();
        ConfigData _config = ConfigMgr.Instance.Config;
        Assert.Equal("alice", _config.Username);
        // Every version date missing from the stream comes back as "0".
        Assert.Equal(new[] { "0", "0", "0", "0" }, new[] { _config.ClientVersionDate, _config.ClientTBVersionDate, _config.EditorVersionDate, _config.EditorTBVersionDate });
    }

    [Fact]
    public void MissingBackgroundLeavesNothingDrawn()
    {
        // The server then has no background image to send.
        File.Delete(Path.Combine(_harness.Data, "images/login_bg.png"));
        string _login = Harness.Shows(_harness.Launch("wait 2", "show"))[0];
        Assert.DoesNotContain("Texture: login_bg.png", _login);
        Assert.Contains("Button: Login", _login);
    }

    [Fact]
    public void InstallSkipsZipEntriesOutsideTheInstallFolder()
    {
        // "../escaped.txt" leads out of the install folder, while "client" stays inside it and
        // lands in client/client.
        using (ZipOutputStream _zip = new ZipOutputStream(File.Create(Path.Combine(_harness.Data, "builds/client_mac_1.1.0.zip"))))
        {
            foreach (string _name in new[] { "../escaped.txt", "client" })
            {
                _zip.PutNextEntry(new ZipEntry(_name));
                _zip.Write(new byte[] { 1 }, 0, 1);
            }
        }
        string _output = _harness.Launch(Harness.LogIn("alice", "click Install Client 1.1.0", "wait 3"));
        Assert.Contains("Skipping zip entry outside of install folder: ../escaped.txt", _output);
        Assert.True(File.Exists(Path.Combine(_harness.Work, "client/client")));
        Assert.False(File.Exists(Path.Combine(_harness.Work, "escaped.txt")));
    }

    [Fact]
    public void InstallStopsAtABrokenZipEntry()
    {
        string _build = Path.Combine(_harness.Data, "builds/client_mac_1.1.0.zip");
        using (ZipOutputStream _zip = new ZipOutputStream(File.Create(_build)))
        {
            _zip.PutNextEntry(new ZipEntry("game.dat"));
            _zip.Write(new byte[4096], 0, 4096);
        }
        // A first deflate block of the reserved type 3 can't be read.
        byte[] _bytes = File.ReadAllBytes(_build);
        // A zip local header is 30 fixed bytes followed by the name, whose length is at offset 26,
        // and the extra field, whose length is at offset 28. The sum points at the entry's first
        // compressed byte; with the 8-byte name and no extra field that is byte 38.
        _bytes[30 + BitConverter.ToUInt16(_bytes, 26) + BitConverter.ToUInt16(_bytes, 28)] = 0xFF;
        File.WriteAllBytes(_build, _bytes);

        string _output = _harness.Launch(Harness.LogIn("alice", "click Install Client 1.1.0", "wait 3", "show"));
        // The failed extraction is reported and leaves the install offered.
        Assert.Contains("Error Extracting Zip Bytes.", _output);
        Assert.Contains("Button: Install Client 1.1.0", Harness.Shows(_output)[0]);
    }

    [Fact]
    public void DownloadCutShortInstallsNothing()
    {
        // SetLength makes a 128 MiB build, 134217728 bytes, large enough that the download is
        // still running when it is paused.
        using (FileStream _big = File.Create(Path.Combine(_harness.Data, "builds/client_mac_1.1.0.zip")))
            _big.SetLength(128L << 20);
        string _download = Path.Combine(_harness.Work, "download/fullbuild.zip");
        // The server goes away while the download is paused, once some of it has arrived.
        Thread _cut = new Thread(() =>
        {
            // Waits for the first downloaded bytes before stopping the server, so the file being
            // checked holds something.
            while (!File.Exists(_download) || new FileInfo(_download).Length == 0)
                Thread.Sleep(10);
            _harness.StopServer();
        });
        _cut.Start();
        _harness.Launch(Harness.LogIn("alice", "click Install Client 1.1.0", "click Pause Download", "wait 4", "click Resume Download", "wait 2"));
        // A cut download saves no version date, and the partial file stays, neither empty nor
        // complete.
        Assert.Equal("0", _harness.Config().ClientVersionDate);
        Assert.InRange(new FileInfo(_download).Length, 1, (128L << 20) - 1);
    }

    [Fact]
    public void UpdaterTextsAndFilesReadAsExpected()
    {
        // The expected strings follow 1024-byte units with one decimal; for example 1536 is 1.5 ×
        // 1024, giving "1.5 KB".
        Assert.Equal(new[] { "512 B", "1.5 KB", "3.2 MB", "1.1 GB" },
            new[] { 512L, 1536L, 3355443L, 1181116006L }.Select(GFunc.GetFileSize));
        // 3900 s is 1 h 5 m, 125 s is 2 m 5 s, and 9 s stays in seconds.
        Assert.Equal(new[] { "1h 5m", "2m 5s", "9s" },
            new[] { 3900, 125, 9 }.Select(s => GFunc.EstimatedTimeDisplay(TimeSpan.FromSeconds(s))));
        WebHeaderCollection _headers = new WebHeaderCollection();
        // With no Content-Length header the size reads as 0.
        Assert.Equal(0, GFunc.WebFileSize(_headers));
        _headers["Content-Length"] = "1234";
        Assert.Equal(1234, GFunc.WebFileSize(_headers));

        File.WriteAllText("broken.zip", "not a zip");
        // A file that is not a zip counts as 0 bytes, and a missing manifest loads as null.
        Assert.Equal(0, GFunc.ZipContentTotalBytes("broken.zip"));
        Assert.Null(GFunc.LoadPatchManifest("patch.manifest"));
        // Each line maps a file in the patch to its target or to create or remove; the blank line
        // adds no entry.
        File.WriteAllText("patch.manifest", "game.dat.patch|game.dat\nnew.txt|create\n\nold.txt|remove\n");
        Assert.Equal(new Dictionary<string, string> { { "game.dat.patch", "game.dat" }, { "new.txt", "create" }, { "old.txt", "remove" } },
            GFunc.LoadPatchManifest("patch.manifest"));
    }
}
