using System;

/// <summary>
/// The launcher's settings. Every server address is built on ServerURL, so the setting
/// LAUNCHER_SERVER_URL points the whole launcher at another server (a local one for runs and tests).
/// </summary>
public static class G_Data
{
    public const string LauncherVersion = "v1.0.0";

    // The apps keep their screenshots in "snapshots", as Updater's Windows clean-up shows.
    public const string ClientScreenshotsFolder = "snapshots";
    public const string EditorSnapshotsFolder = "snapshots";
    public const string ClientCacheFolder = "cache";

    // Downloads land in CurrentDirectory/download under these names.
    public const string FullBuildFile = "fullbuild.zip";
    public const string PatchZipFile = "patch.zip";

    public const int BufferSize = 8192;

    public static string ServerURL
    {
        get
        {
            string _url = Environment.GetEnvironmentVariable("LAUNCHER_SERVER_URL");
            return string.IsNullOrEmpty(_url) ? "http://www.launcher.example/" : _url;
        }
    }

    public static string LauncherURL
    {
        get { return ServerURL + "launcher.php"; }
    }

    public static string AdvertFolder
    {
        get { return ServerURL + "ads/"; }
    }

    public static string LoginBGURL
    {
        get { return ServerURL + "images/login_bg.png"; }
    }

    public static string MainBGURL
    {
        get { return ServerURL + "images/main_bg.png"; }
    }
}
