using UnityEngine;
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;
using Debug = UnityEngine.Debug;

/// <summary>
/// Helpers shared by the launcher's parts: install folders, launching, web pages, bug report
/// packages and the texts the updater shows.
/// </summary>
public static class GFunc
{
    public static bool IsWindows
    {
        get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
    }

    // Each app installs beside the launcher in its own folder; test builds keep a separate one.
    public static string PlatformInstallFolder(string app, bool testbuild = false)
    {
        return Path.Combine(Environment.CurrentDirectory, testbuild ? app + "_testbuild" : app);
    }

    public static bool IsValidateInstallation(string app, bool testbuild)
    {
        return Directory.Exists(PlatformInstallFolder(app, testbuild));
    }

    public static bool RemoveAppFolder(string app, bool testbuild = false)
    {
        string _folder = PlatformInstallFolder(app, testbuild);
        try
        {
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }
        catch (Exception _error)
        {
            Debug.LogError("Error Removing " + _folder + " :: " + _error.Message);
        }
        return !Directory.Exists(_folder);
    }

    // The app signs the user in from its arguments.
    public static void LaunchApp(UserInfo user, string app, bool testbuild)
    {
        string _folder = PlatformInstallFolder(app, testbuild);
        string _arguments = "-username \"" + user.Username + "\" -password \"" + user.Password + "\"";
        ProcessStartInfo _info = new ProcessStartInfo(Path.Combine(_folder, IsWindows ? app + ".exe" : app), _arguments);
        _info.WorkingDirectory = _folder;
        _info.UseShellExecute = false;
        Process.Start(_info);
    }

    // The page fills in the user's details from the member id.
    public static void OpenWebPage(string url, UserInfo user)
    {
        Application.OpenURL(url + "&memberid=" + Uri.EscapeDataString(user.MemberID));
    }

    public static void OpenLocalFolder(string path)
    {
        Application.OpenURL(new Uri(path).AbsoluteUri);
    }

    // The apps write their log beside them and keep the previous run's.
    public static string OutputLogPath(string app, bool previous = false)
    {
        return Path.Combine(PlatformInstallFolder(app), previous ? "Player-prev.log" : "Player.log");
    }

    public static byte[] CreateReportPackage(List<string> paths)
    {
        MemoryStream _memory = new MemoryStream();
        using (ZipOutputStream _zip = new ZipOutputStream(_memory))
        {
            foreach (string _path in paths)
            {
                if (!File.Exists(_path))
                    continue;

                // The app's folder name keeps the client's and the editor's logs apart.
                _zip.PutNextEntry(new ZipEntry(Path.GetFileName(Path.GetDirectoryName(_path)) + "/" + Path.GetFileName(_path)));
                byte[] _bytes = File.ReadAllBytes(_path);
                _zip.Write(_bytes, 0, _bytes.Length);
            }
        }
        return _memory.ToArray();
    }

    // The report body is HTML, so each line carries its own markup.
    public static string ReportSystemInfo()
    {
        string[,] _lines =
        {
            { "OS", SystemInfo.operatingSystem },
            { "CPU", SystemInfo.processorType + " x" + SystemInfo.processorCount },
            { "Memory", SystemInfo.systemMemorySize + "Mb" },
            { "GFX Card", SystemInfo.graphicsDeviceName },
            { "GFX Vendor", SystemInfo.graphicsDeviceVendor },
            { "GFX Memory", SystemInfo.graphicsMemorySize + "Mb" },
            { "GFX Shader", SystemInfo.graphicsShaderLevel.ToString() },
        };
        string _info = string.Empty;
        for (int i = 0; i < _lines.GetLength(0); i++)
            _info += "<strong>" + _lines[i, 0] + ":</strong> " + _lines[i, 1] + "<br />\n";
        return _info + "<br />\n";
    }

    public static string GetFileSize(long bytes)
    {
        if (bytes < 1024)
            return bytes + " B";

        string[] _units = { "KB", "MB", "GB" };
        double _size = bytes / 1024.0;
        int _unit = 0;
        while (_size >= 1024 && _unit < _units.Length - 1)
        {
            _size /= 1024;
            _unit++;
        }
        return _size.ToString("0.#", CultureInfo.InvariantCulture) + " " + _units[_unit];
    }

    public static string EstimatedTimeDisplay(TimeSpan time)
    {
        if (time.TotalHours >= 1)
            return (int)time.TotalHours + "h " + time.Minutes + "m";
        if (time.TotalMinutes >= 1)
            return time.Minutes + "m " + time.Seconds + "s";
        return time.Seconds + "s";
    }

    public static long WebFileSize(WebHeaderCollection headers)
    {
        long _size;
        return long.TryParse(headers["Content-Length"], out _size) ? _size : 0;
    }

    public static long ZipContentTotalBytes(string path)
    {
        try
        {
            using (ZipFile _zip = new ZipFile(path))
            {
                long _total = 0;
                foreach (ZipEntry _entry in _zip)
                {
                    if (_entry.IsFile)
                        _total += _entry.Size;
                }
                return _total;
            }
        }
        catch (Exception _error)
        {
            Debug.LogError("Error Reading Zip " + path + " :: " + _error.Message);
            return 0;
        }
    }

    /// <summary>
    /// One entry a line, "PATCHDATA_PATH|TARGET": TARGET is the installed file that the patch at
    /// PATCHDATA_PATH turns into the new version, or "create" / "remove" for PATCHDATA_PATH itself.
    /// </summary>
    public static Dictionary<string, string> LoadPatchManifest(string path)
    {
        if (!File.Exists(path))
            return null;

        Dictionary<string, string> _entries = new Dictionary<string, string>();
        foreach (string _line in File.ReadAllLines(path))
        {
            string[] _parts = _line.Split('|');
            if (_parts.Length == 2)
                _entries[_parts[0].Trim()] = _parts[1].Trim();
        }
        return _entries;
    }
}
