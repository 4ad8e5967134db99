/*
 * Checks each job of the launcher end to end, the way a user would run it. Each test sets up its
 * world by editing the server's data copy or the launcher's working folder, runs Example.exe once
 * or several times on typed commands, and then checks the printed show blocks, the OpenURL lines,
 * the files left in the working folder and the saved config. When a test runs the launcher several
 * times, the runs share the working folder, so cfg.bin and installed files carry over from one run
 * to the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

/// <summary>
/// One test a job of the launcher, run as a user runs it: the server stand-in on a copy of the
/// sample data and the launcher on typed commands.
/// </summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own server, data copy and
    /// working folder, and Dispose removes them.
    /// </summary>
    private readonly Harness _harness = new Harness();

    public void Dispose()
    {
        _harness.Dispose();
    }

    private string Work(string path)
    {
        return Path.Combine(_harness.Work, path);
    }

    /// <summary>
    /// Gives the bytes of one entry inside a zip in the server data, the expected content of that
    /// file once it is installed.
    /// </summary>
    private byte[] BuildFile(string zip, string entry)
    {
        using (ZipFile _zip = new ZipFile(Path.Combine(_harness.Data, zip)))
        using (MemoryStream _bytes = new MemoryStream())
        {
            _zip.GetInputStream(_zip.GetEntry(entry)).CopyTo(_bytes);
            return _bytes.ToArray();
        }
    }

    /// <summary>
    /// Writes cfg.bin before any launch, the way the launcher saves a remembered login. It is
    /// written without a binder, while Harness.Config reads with one.
    /// </summary>
    private void Remember(string username)
    {
        ConfigData _config = new ConfigData();
        _config.RememberMe = true;
        _config.LastSavedLogin = new SerializedUserInfo(username, username + "123");
        _config.SavedUsers.Add(_config.LastSavedLogin);
        using (FileStream _file = File.Create(Work("cfg.bin")))
            new BinaryFormatter().Serialize(_file, _config);
    }

    [Fact]
    public void StartFadesInTheLoginWithTheRememberedUser()
    {
        Remember("alice");
        // The two-second wait lets the login screen appear before it is shown.
        string _login = Harness.Shows(_harness.Launch("wait 2", "show"))[0];
        Assert.Contains("Texture: login_bg.png", _login);
        Assert.Contains("TextField: username = alice", _login);
        // The remembered password is filled in but masked.
        Assert.Contains("PasswordField: password = ********", _login);
        Assert.Contains("Toggle: Remember me = True", _login);
        Assert.Contains("Button: Login", _login);
    }

    [Fact]
    public void LogInChecksTheFormAndWelcomesTheUser()
    {
        // Show 0 comes after an empty submit, show 1 after typing a username, shows 2 and 3 after
        // Return on the username field and then on the empty password field, show 4 one second
        // after a wrong password, show 5 six seconds later, and show 6 after the right password is
        // submitted with Return.
        string[] _shows = Harness.Shows(_harness.Launch("wait 2", "click Login", "show", "type username alice", "show",
            "key return", "show", "key return", "show", "type password wrong", "click Login", "wait 1", "show",
            "wait 6", "show", "type password alice123", "key return", "wait 1", "show"));
        Assert.Contains("Label: Please enter username", _shows[0]);
        Assert.DoesNotContain("Please enter username", _shows[1]);
        // Return on the username field moves to the password field; there it submits.
        Assert.DoesNotContain("Please enter password", _shows[2]);
        Assert.Contains("Label: Please enter password", _shows[3]);
        Assert.Contains("Label: Incorrect Username or Password", _shows[4]);
        // The error label clears within the six seconds of waiting.
        Assert.DoesNotContain("Incorrect Username or Password", _shows[5]);
        Assert.Contains("Label: Welcome, alice", _shows[6]);
    }

    [Fact]
    public void RememberMeKeepsUsersToPickAndRemove()
    {
        // The first run logs alice in with Remember me set. In the second run, which still has it
        // set, logging carol in adds a second saved user.
        _harness.Launch("wait 2", "type username alice", "type password alice123", "click Remember me", "click Login", "wait 1");
        string _filled = Harness.Shows(_harness.Launch("wait 2", "show", "type username carol", "type password carol123", "click Login", "wait 1"))[0];
        Assert.Contains("TextField: username = alice", _filled);
        Assert.Equal(2, _harness.Config().SavedUsers.Count);

        // The third run lists carol, then picks alice, which fills the form. Remove Saved User
        // then removes alice, and the half-second wait lets that be saved before the commands run
        // out.
        string[] _shows = Harness.Shows(_harness.Launch("wait 2", "click Saved Users", "show", "click alice", "show",
            "click Saved Users", "click Remove Saved User", "wait 0.5"));
        Assert.Contains("Button: carol", _shows[0]);
        Assert.Contains("TextField: username = alice", _shows[1]);
        Assert.Equal("carol", Assert.Single(_harness.Config().SavedUsers).Username);
    }

    [Fact]
    public void NewsShowsAndLinksEachItem()
    {
        // More opens the news item's page on the server, Contest Rules opens the item's own link,
        // and editor_btn moves to the editor's news.
        string _output = _harness.Launch(Harness.LogIn("alice", "show", "click More", "click Contest Rules",
            "click editor_btn", "wait 1.5", "show"));
        string[] _shows = Harness.Shows(_output);
        Assert.Contains("Label: Client 1.1.0 released", _shows[0]);
        Assert.Contains("Button: More", _shows[0]);
        // The More link is built on the server address the harness gave the launcher, followed by
        // the item's id.
        Assert.Contains("OpenURL: " + _harness.Url + "index.php?page=news&id=12", _output);
        Assert.Contains("OpenURL: http://www.launcher.example/contest?year=2026&kind=level", _output);
        Assert.Contains("Label: Editor 2.0.0 released", _shows[1]);
    }

    [Fact]
    public void AdvertsTurnOverEveryNineSecondsAndOpenTheirLinks()
    {
        // The clicks come right after login, then 9 and 18 seconds later. With two adverts listed
        // they open the first, then the second, then the first again.
        string _output = _harness.Launch(Harness.LogIn("alice", "click ad_button", "wait 9", "click ad_button", "wait 9", "click ad_button"));
        int _first = _output.IndexOf("OpenURL: http://www.launcher.example/ads/one");
        int _second = _output.IndexOf("OpenURL: http://www.launcher.example/ads/two");
        Assert.True(_first >= 0 && _second > _first, _output);
        Assert.True(_output.IndexOf("OpenURL: http://www.launcher.example/ads/one", _second) > _second, _output);

        // No adverts listed is an empty answer, which loads none without an error.
        File.WriteAllText(Path.Combine(_harness.Data, "ads.txt"), string.Empty);
        // An empty ads.txt stands for no adverts listed.
        Assert.DoesNotContain("ERROR", _harness.Launch(Harness.LogIn("alice")));
    }

    [Fact]
    public void VersionCheckOffersTheInstallAndItsNotes()
    {
        // A fresh working folder holds no client, so the launcher offers the full install.
        string _launcher = Harness.Shows(_harness.Launch(Harness.LogIn("alice", "show")))[0];
        Assert.Contains("Button: Install Client 1.1.0", _launcher);
        Assert.Contains("Label: 1.1.0 Patch Notes", _launcher);
    }

    [Fact]
    public void InstallResumesTheDownloadAndUnpacksTheBuild()
    {
        // The first half of the real build is put in place as a download that was stopped partway.
        byte[] _zip = File.ReadAllBytes(Path.Combine(_harness.Data, "builds/client_mac_1.1.0.zip"));
        Directory.CreateDirectory(Work("download"));
        // Integer division; for an odd length the kept part is the shorter half.
        File.WriteAllBytes(Work("download/fullbuild.zip"), new ArraySegment<byte>(_zip, 0, _zip.Length / 2).ToArray());

        // A build the server can't send installs nothing, and the part already downloaded stays.
        string _build = Path.Combine(_harness.Data, "builds/client_mac_1.1.0.zip");
        // Moving the build away makes the server unable to send it, and it is moved back before
        // the second run.
        File.Move(_build, _build + ".away");
        string _failed = Harness.Shows(_harness.Launch(Harness.LogIn("alice", "click Install Client 1.1.0", "wait 3", "show")))[0];
        Assert.Contains("Button: Install Client 1.1.0", _failed);
        Assert.Equal(_zip.Length / 2, new FileInfo(Work("download/fullbuild.zip")).Length);
        File.Move(_build + ".away", _build);

        string _launcher = Harness.Shows(_harness.Launch(Harness.LogIn("alice", "click Install Client 1.1.0", "wait 3", "show")))[0];
        // 206 is the HTTP Partial Content status, so the second run asked the server only for the
        // rest after the half it already had.
        Assert.Contains(" 206 ", _harness.ServerLog.ToString());
        Assert.Equal(BuildFile("builds/client_mac_1.1.0.zip", "game.dat"), File.ReadAllBytes(Work("client/game.dat")));
        Assert.False(File.Exists(Work("download/fullbuild.zip")));
        // The saved version date is the date listed for the installed build.
        Assert.Equal("20260301", _harness.Config().ClientVersionDate);
        Assert.Contains("Button: Launch Client", _launcher);
    }

    [Fact]
    public void UpdateAppliesThePatchManifest()
    {
        // With the 1.1.0 lines left out of builds.txt, 1.0.0 is the newest build and gets
        // installed. The full list is then restored, so the next run sees 1.1.0 as an update.
        string _builds = Path.Combine(_harness.Data, "builds.txt");
        string _all = File.ReadAllText(_builds);
        File.WriteAllLines(_builds, Array.FindAll(File.ReadAllLines(_builds), l => !l.Contains("1.1.0")));
        _harness.Launch(Harness.LogIn("alice", "click Install Client 1.0.0", "wait 3"));
        File.WriteAllText(_builds, _all);

        // Applying the patch must leave the same files as the full 1.1.0 build: game.dat patched,
        // new.txt created and old.txt removed, with the patch download and its unpacked folder
        // deleted.
        string[] _shows = Harness.Shows(_harness.Launch(Harness.LogIn("alice", "show", "click Update Client to 1.1.0", "wait 3", "show")));
        Assert.Contains("Button: Update Client to 1.1.0", _shows[0]);
        Assert.Contains("Button: Launch Client", _shows[1]);
        Assert.Equal(BuildFile("builds/client_mac_1.1.0.zip", "game.dat"), File.ReadAllBytes(Work("client/game.dat")));
        Assert.Equal(BuildFile("builds/client_mac_1.1.0.zip", "new.txt"), File.ReadAllBytes(Work("client/new.txt")));
        Assert.False(File.Exists(Work("client/old.txt")));
        Assert.False(Directory.Exists(Work("download/patchdata")));
        Assert.False(File.Exists(Work("download/patch.zip")));
        Assert.Equal("20260301", _harness.Config().ClientVersionDate);
    }

    [Fact]
    public void LaunchStartsTheInstalledClientWithTheUser()
    {
        _harness.Launch(Harness.LogIn("alice", "click Install Client 1.1.0", "wait 3", "click Launch Client", "wait 1"));
        // The client in the sample build writes its version and arguments to Player.log, which
        // shows that the launcher passed the logged-in user.
        Assert.Contains("client 1.1.0 started: -username alice -password alice123", File.ReadAllText(Work("client/Player.log")));
    }

    [Fact]
    public void SectionButtonsScrollUnlessTheUpdaterIsBusy()
    {
        // A large build keeps the download running while the section button is clicked.
        using (FileStream _big = File.Create(Path.Combine(_harness.Data, "builds/client_mac_1.1.0.zip")))
            _big.SetLength(128L << 20);
        // Show 0 is taken after the editor section is scrolled to with nothing running. Show 1
        // comes after an install is started and paused in the client section, when editor_btn must
        // not move away from the client section.
        string[] _shows = Harness.Shows(_harness.Launch(Harness.LogIn("alice", "click editor_btn", "wait 1.5", "show",
            "click client_btn", "wait 1.5", "click Install Client 1.1.0", "click Pause Download", "click editor_btn", "wait 1.5", "show")));
        Assert.Contains("Button: Become a Developer", _shows[0]);
        Assert.Contains("Label: Paused", _shows[1]);
        Assert.DoesNotContain("Become a Developer", _shows[1]);
    }

    [Fact]
    public void EditorPanelServesCreatorsAndSignsUpOthers()
    {
        // carol is a creator, so the editor section offers the editor build and its notes.
        string _creator = Harness.Shows(_harness.Launch(Harness.LogIn("carol", "click editor_btn", "wait 1.5", "show")))[0];
        Assert.Contains("Label: 2.0.0 Patch Notes", _creator);
        Assert.Contains("Button: Install Editor 2.0.0", _creator);

        // alice is not a creator, so she is offered Become a Developer, whose page carries her
        // member id. No show block means the launcher had exited before the show command was read.
        string _output = _harness.Launch(Harness.LogIn("alice", "click editor_btn", "wait 1.5", "click Become a Developer", "wait 1", "show"));
        Assert.Contains("OpenURL: http://www.launcher.example/index.php?page=develop&memberid=1", _output);
        Assert.Empty(Harness.Shows(_output));
    }

    [Fact]
    public void TestersInstallAndLaunchTestBuildsAndRemoveOldOnes()
    {
        // An old test editor folder that Remove Previous Test Editor must delete.
        Directory.CreateDirectory(Work("editor_testbuild"));
        string[] _shows = Harness.Shows(_harness.Launch(Harness.LogIn("carol", "click testbuild_btn", "wait 1.5", "show",
            "click Install/Update Test Client", "wait 3", "show", "click Remove Previous Test Editor", "click Launch Test Client 1.2.0", "wait 1")));
        // The sample data lists no editor test build.
        Assert.Contains("Label: Editor Test Build not available at this time.", _shows[0]);
        Assert.Contains("Button: Launch Test Client 1.2.0", _shows[1]);
        // Installing the test client saves its date apart from the regular client's date.
        Assert.Equal("20260315", _harness.Config().ClientTBVersionDate);
        Assert.False(Directory.Exists(Work("editor_testbuild")));
        Assert.Contains("client 1.2.0 started: -username carol", File.ReadAllText(Work("client_testbuild/Player.log")));
    }

    [Fact]
    public void LinksOpenTheSiteAndQuitEnds()
    {
        // Without logging in, both links open pages on the site, and Quit ends the launcher before
        // the show command, so no show block is printed.
        string _output = _harness.Launch("wait 2", "click Forgot Password", "click Need an Account? Register here.", "click Quit", "wait 1", "show");
        Assert.Contains("OpenURL: http://www.launcher.example/index.php?page=forgot", _output);
        Assert.Contains("OpenURL: http://www.launcher.example/index.php?page=join", _output);
        Assert.Empty(Harness.Shows(_output));
    }

    [Fact]
    public void ToolsDialogRunsEachTool()
    {
        // A report the server fails to take keeps the form as it was.
        File.WriteAllText(Path.Combine(_harness.Data, "reports"), "not a folder");
        string _unsent = Harness.Shows(_harness.Launch(Harness.LogIn("carol", "click Tools", "click Send Bug Report",
            "type 0 Crash on start", "click Send Report", "wait 1.5", "show")))[0];
        Assert.Contains("TextField: 0 = Crash on start", _unsent);
        Assert.DoesNotContain("Bug Report Sent.", _unsent);
        File.Delete(Path.Combine(_harness.Data, "reports"));

        // Clear Client Cache has to remove the cache's subfolders and keep the file at its top.
        Directory.CreateDirectory(Work("client/cache/maps"));
        File.WriteAllText(Work("client/cache/index.txt"), "kept");
        // A file that can't be deleted (immutable, as root can't remove it either) keeps only its folder.
        Directory.CreateDirectory(Work("client/cache/locked"));
        File.WriteAllText(Work("client/cache/locked/in-use.dat"), "locked");
        // chattr +i marks the file immutable. This needs root and a filesystem that supports the
        // flag.
        Chattr("+i");
        // An editor log to be picked up in the report package, in a folder that Re-Install Editor
        // then removes.
        Directory.CreateDirectory(Work("editor"));
        File.WriteAllText(Work("editor/Player.log"), "editor log");
        string _output;
        try
        {
            // Re-Install Editor starts from the client section and must switch to the editor's.
            _output = _harness.Launch(Harness.LogIn("carol", "click editor_btn", "wait 1.5", "click Install Editor 2.0.0", "wait 3",
                "click Tools", "show", "click Client Screenshots Folder", "click Editor Screenshots Folder", "click Clear Client Cache",
                "click System Information", "show", "click Close", "click Send Bug Report", "type 0 Crash on start", "click Editor",
                "type 1 It crashed.", "click Send Report", "wait 1.5", "show", "click Ok", "click client_btn", "wait 1.5",
                "click Tools", "click Force Re-Install", "click Re-Install Editor", "wait 1.5", "show"));
        }
        finally
        {
            // Clearing the flag in finally lets Dispose delete the working folder, which it could
            // not do while the immutable file is there.
            Chattr("-i");
        }
        string[] _shows = Harness.Shows(_output);
        Assert.Contains("Window: Tools", _shows[0]);
        // The screenshot folders are opened as file URIs of their paths under the working folder.
        Assert.Contains("OpenURL: " + new Uri(Work("client/snapshots")).AbsoluteUri, _output);
        Assert.Contains("OpenURL: " + new Uri(Work("editor/snapshots")).AbsoluteUri, _output);
        Assert.False(Directory.Exists(Work("client/cache/maps")));
        Assert.True(File.Exists(Work("client/cache/index.txt")));
        // System Information prints the processor count after an " x".
        Assert.Contains(" x" + Environment.ProcessorCount, _shows[1]);
        Assert.Contains("Label: Bug Report Sent.", _shows[2]);
        Assert.Contains("Button: Install Editor 2.0.0", _shows[3]);
        Assert.False(Directory.Exists(Work("editor")));

        // The server writes each report to its own folder, holding the title, the type, the body
        // and the packaged logs.
        string _report = Directory.GetDirectories(Path.Combine(_harness.Data, "reports"))[0];
        Assert.Equal("Crash on start", File.ReadAllText(Path.Combine(_report, "title.txt")));
        Assert.Equal("Editor", File.ReadAllText(Path.Combine(_report, "type.txt")));
        Assert.Contains("It crashed.", File.ReadAllText(Path.Combine(_report, "body.txt")));
        using (ZipFile _package = new ZipFile(Path.Combine(_report, "report_package.zip")))
            Assert.NotNull(_package.GetEntry("editor/Player.log"));
    }

    private void Chattr(string flag)
    {
        // Runs the chattr tool on the locked cache file and waits until the flag has been applied.
        using (System.Diagnostics.Process _chattr = System.Diagnostics.Process.Start("chattr", flag + " \"" + Work("client/cache/locked/in-use.dat") + "\""))
            _chattr.WaitForExit();
    }
}
