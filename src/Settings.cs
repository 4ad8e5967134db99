/*
 * Draws a modal tools window over a full-screen black texture and switches between sub-windows for
 * system info, bug reports and forced reinstall. OnGUI chooses one window from boolean flags
 * checked in a fixed priority, all using window ID 0. Tool buttons open local screenshot folders,
 * delete client cache subfolders, or remove an app folder through GFunc and then send
 * RefreshVersionCheck to this GameObject. The bug report coroutine gathers log paths, packs them
 * with GFunc and posts them with the username taken from a MainInterface on the object named
 * "GUI".
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

public class Settings : MonoBehaviour {

    public GUISkin Skin;

    public Texture2D BlackBG;

    private Rect _winRect;
    private int _width = 250;
    private int _height = 220;

    private bool _showWin;
    private bool _showErrorReportWin;
    private bool _showSysInfo;
    /// <summary>
    /// These flags pick what OnGUI draws. Hide clears all of them together.
    /// </summary>
    private bool _showReinstallOptions;

    #region SysInfo Window
    private Rect _infoWinRect;
    private int _infoWidth = 420;
    private int _infoHeight = 250;
    #endregion

    #region ReinstallOptions Window
    private Rect _riOptionsWinRect;
    private int _riOptionsWidth = 200;
    private int _riOptionsHeight = 200;

    private string _riTip = "Choosing an option below will remove either the current client or editor installation and show the Install button.";
    #endregion

    #region ErrorReport Window

    /// <summary>
    /// Index into _reportTypeItems: 0 is client, 1 is editor, 2 is both. SendErrorReport maps each
    /// value to its log files.
    /// </summary>
    private int _reportTypeIndex = 0;
    private GUIContent[] _reportTypeItems;
    private Rect _erWinRect;
    private string _errorReportTitle = string.Empty;
    private string _errorReportText = string.Empty;
    /// <summary>
    /// Placed in the body each time the report window opens and again after a successful send.
    /// </summary>
    private string _errorReportDefaultText = "1. Describe the error/bug... \n\n\n 2. if possible please describe what you were doing when the bug/error occured.";
    private int _erWidth = 280;
    private int _erHeight = 400;

    private bool _sendingErrorReport;
    private bool _sentErrorReport;
    #endregion

    /// <summary>
    /// While true, SettingsWindow shows a "Clearing Cache" label instead of its buttons.
    /// </summary>
    private bool _clearingCache;

    private void Show()
    {
        _showWin = true;
    }

    private void Hide()
    {
        _showWin = false;
        _showErrorReportWin = false;
        _showSysInfo = false;
        _showReinstallOptions = false;
    }


    private void Start()
    {
        // Each window is centred once at start. On a 1280x720 screen, for example, the 250x220
        // tools window gets x = 640 - 125 = 515 and y = 360 - 110 = 250. A later resize does not
        // re-centre it.
        _winRect = new Rect(Screen.width / 2 - _width / 2,
                           Screen.height / 2 - _height / 2, _width, _height);

        _erWinRect = new Rect(Screen.width / 2 - _erWidth / 2,
                                     Screen.height / 2 - _erHeight / 2,
                                     _erWidth,
                                     _erHeight);

        _infoWinRect = new Rect(Screen.width / 2 - _infoWidth / 2,
                                    Screen.height / 2 - _infoHeight / 2,
                                    _infoWidth,
                                    _infoHeight);

        _riOptionsWinRect = new Rect(Screen.width / 2 - _riOptionsWidth / 2,
                                    Screen.height / 2 - _riOptionsHeight / 2,
                                    _riOptionsWidth,
                                    _riOptionsHeight);

        // The order must match the _reportTypeIndex cases in SendErrorReport.
        _reportTypeItems = new GUIContent[3]; 
        _reportTypeItems[0] = new GUIContent("Client");
        _reportTypeItems[1] = new GUIContent("Editor");
        _reportTypeItems[2] = new GUIContent("Both");

    }

    private void OnGUI()
    {
        // The sub-window flags alone draw nothing; the tools window or the report window must be
        // open.
        if (!_showWin && !_showErrorReportWin)
            return;

        GUI.skin = Skin;
        // Drawn before the window, so it covers everything behind it.
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), BlackBG);

        // Priority is system info, then report, then reinstall, then tools. Clearing a
        // sub-window's flag brings the tools window back while _showWin stays set.
        if (_showSysInfo)
        {
            GUILayout.Window(0, _infoWinRect, InfoWindow, new GUIContent("System Info"));
        }
        else if (_showErrorReportWin)
        {
            GUILayout.Window(0, _erWinRect, ReportWindow, new GUIContent("Send Bug Report"));
        }
        else if (_showReinstallOptions)
        {
            GUILayout.Window(0, _riOptionsWinRect, ReInstallOptions, new GUIContent("Force Re-Install"));
        }
        else
        {
            GUILayout.Window(0, _winRect, SettingsWindow, new GUIContent("Tools"));
        }
    }

    private void SettingsWindow(int WindowID)
    {
        if (_clearingCache)
        {
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label("Clearing Cache");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            return;
        }
        
        if (GUILayout.Button("Client Screenshots Folder"))
        {
            this.OpenScreenshotsFolder("client");
        }

        if (GUILayout.Button("Editor Screenshots Folder"))
        {
            this.OpenScreenshotsFolder("editor");
        }

        if (GUILayout.Button("Clear Client Cache"))
        {
            _clearingCache = true;
            ClearClientCache();
        }

        if (GUILayout.Button("System Information"))
        {
            _showSysInfo = true;
        }

        if (GUILayout.Button("Force Re-Install"))
        {
            _showReinstallOptions = true;
        }

        if(GUILayout.Button("Send Bug Report"))
        {
            _showErrorReportWin = true;
            // Only the body is reset here; the title and report type keep their last values.
            _errorReportText = _errorReportDefaultText;
        }

        if(GUILayout.Button("Close"))
        {
            Hide();
        }
    }

    private void ReportWindow(int WindowID)
    {
        if (_sendingErrorReport)
        {
            GUILayout.Label("Sending Bug Report...");
        }
        else if (_sentErrorReport)
        {
            GUILayout.Label("Bug Report Sent.");
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Ok"))
            {
                // Clearing the sent flag makes the next opening show the form again.
                _showErrorReportWin = false;
                _sentErrorReport = false;
            }
        }
        else
        {

            GUILayout.BeginHorizontal();
            GUILayout.Label("Subject: ", GUILayout.Width(65));
            // Width leaves room for the 65-pixel label plus spacing; for the 280-wide window that
            // is 280 - 95 = 185.
            _errorReportTitle = GUILayout.TextField(_errorReportTitle, GUILayout.Width(_erWinRect.width - 95), GUILayout.ExpandWidth(false));
            GUILayout.EndHorizontal();

            _reportTypeIndex = GUILayout.Toolbar(_reportTypeIndex, _reportTypeItems);

            _errorReportText = GUILayout.TextArea(_errorReportText, GUILayout.ExpandHeight(true));

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Cancel"))
            {
                _showErrorReportWin = false;
            }

            if (GUILayout.Button("Send Report"))
            {
                // StartCoroutine runs SendErrorReport up to its first yield at once, so
                // _sendingErrorReport is already set on the next pass. The form is then replaced
                // by the sending label, which stops a second click.
                StartCoroutine(SendErrorReport());
            }
            GUILayout.EndHorizontal();
        }
    }

    private void InfoWindow(int WindowID)
    {

        GUIStyle infoStyle = GUI.skin.GetStyle("sysinfo");

        GUILayout.BeginHorizontal();
        GUILayout.Label("OS: ");
        GUILayout.Label(SystemInfo.operatingSystem, infoStyle);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label("CPU: ");
        GUILayout.Label(SystemInfo.processorType + " x" + SystemInfo.processorCount, infoStyle);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label("Memory: ");
        // "{0:n0}" groups digits, so 16384 shows as "16,384Mb" with the current culture's
        // separator.
        GUILayout.Label(string.Format("{0:n0}Mb", SystemInfo.systemMemorySize), infoStyle);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label("GFX Card: ");
        GUILayout.Label(SystemInfo.graphicsDeviceName, infoStyle);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label("GFX Vendor: ");
        GUILayout.Label(SystemInfo.graphicsDeviceVendor, infoStyle);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label("GFX Memory: ");
        GUILayout.Label(string.Format("{0:n0}Mb", SystemInfo.graphicsMemorySize), infoStyle);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label("GFX Shader: ");
        GUILayout.Label(SystemInfo.graphicsShaderLevel.ToString(), infoStyle);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Close"))
        {
            _showSysInfo = false;
        }

    }

    private void ReInstallOptions(int WindowID)
    {
        // The returned text is discarded, so the tip stays fixed while the field still wraps it.
        GUILayout.TextField(_riTip, GUI.skin.GetStyle("tooltip_wordwrap"), GUILayout.Width(_riOptionsWidth));

        if (GUILayout.Button("Re-Install Client"))
        {
            //Remove Client Install
            if (GFunc.RemoveAppFolder("client"))
            {
               // SendMessage calls RefreshVersionCheck with the app name on components of this
               // GameObject. Hide then closes every window, whether removal succeeded or not.
               SendMessage("RefreshVersionCheck", "client");
            }
            else
            {
                Debug.LogError("Error Clearing Client install folder.");
            }
            Hide();
        }

        if (GUILayout.Button("Re-Install Editor"))
        {
            //Remove Editor Install
            if (GFunc.RemoveAppFolder("editor"))
            {
                SendMessage("RefreshVersionCheck", "editor");
            }
            Hide();
        }

        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Close"))
        {
            _showReinstallOptions = false;
        }
    }

    private void OpenScreenshotsFolder(string app)
    {
        // Any app other than "client" or "editor" skips the switch and opens the install folder
        // itself.
        string FolderPath = GFunc.PlatformInstallFolder(app);

        switch (app)
        {
            case "client":
                FolderPath = Path.Combine(FolderPath, G_Data.ClientScreenshotsFolder);
                break;
            case "editor":
                FolderPath = Path.Combine(FolderPath, G_Data.EditorSnapshotsFolder);
                break;
        }
        GFunc.OpenLocalFolder(FolderPath);
    }

    private void ClearClientCache()
    {
        string ClientCachePath = Path.Combine(GFunc.PlatformInstallFolder("client"), G_Data.ClientCacheFolder);

        // With no cache folder there is nothing to clear, so the flag is reset and the method
        // returns.
        if (!Directory.Exists(ClientCachePath))
        {
            _clearingCache = false;
            return;
        }

        DirectoryInfo dir = new DirectoryInfo(ClientCachePath);

        // Only subfolders are deleted, each one recursively; files directly in the cache folder
        // stay.
        foreach(DirectoryInfo d in dir.GetDirectories())
        {
            // A folder holding a file in use is left, so the rest is still cleared and the flag reset.
            try
            {
                d.Delete(true);
            }
            catch (Exception error)
            {
                Debug.LogError("Error Clearing Cache Folder " + d.Name + " :: " + error.Message);
            }
        }

        _clearingCache = false;
    }

    private IEnumerator SendErrorReport()
    {
        _sendingErrorReport = true;
        List<string> AttachmentPaths = new List<string>();
        string ReportType = string.Empty;

        // Each app contributes two log paths, the second from the true flag. Index 2 therefore
        // attaches four files.
        switch (_reportTypeIndex)
        {
            case 0:
                AttachmentPaths.Add(GFunc.OutputLogPath("client"));
                AttachmentPaths.Add(GFunc.OutputLogPath("client", true));
                ReportType = "Client";
                break;
            case 1:
                AttachmentPaths.Add(GFunc.OutputLogPath("editor"));
                AttachmentPaths.Add(GFunc.OutputLogPath("editor", true));
                ReportType = "Editor";
                break;
            case 2:
                AttachmentPaths.Add(GFunc.OutputLogPath("client"));
                AttachmentPaths.Add(GFunc.OutputLogPath("editor"));
                AttachmentPaths.Add(GFunc.OutputLogPath("client", true));
                AttachmentPaths.Add(GFunc.OutputLogPath("editor", true));
                ReportType = "Client and Editor";
                break;
        }
        // Requires a GameObject named "GUI" with a MainInterface component, whose UInfo supplies
        // the username.
        MainInterface mi = GameObject.Find("GUI").GetComponent("MainInterface") as MainInterface;

        byte[] ReportPackage = GFunc.CreateReportPackage(AttachmentPaths);
       
        
        WWWForm form = new WWWForm();
        form.AddField("action", "send_report");
        form.AddField("username", mi.UInfo.Username);
        form.AddField("title", _errorReportTitle);
        // The body starts with GFunc's system info text, followed by a heading and the user's
        // message.
        form.AddField("body", GFunc.ReportSystemInfo() + "<strong>Report Message:</strong>" + "\n" + _errorReportText);
        form.AddField("type", ReportType);

        form.AddBinaryData("report_package", ReportPackage);

        WWW www = new WWW(G_Data.LauncherURL, form);


        yield return www;

        // A send counts as successful only with no transport error and a reply of exactly "ok".
        if (www.error != null)
        {
            Debug.LogError("Error Submitting Error Report :: " + www.error);
        }
        else if (www.text != "ok")
        {
            Debug.LogError("Error Submitting Error Report :: " + www.text);
        }
        else
        {
            Debug.Log("Error Report Sent.");
            // Only a report the server took resets the form; after a failure it shows again as it was.
            _errorReportTitle = string.Empty;
            _errorReportText = _errorReportDefaultText;
            _reportTypeIndex = 0;
            _sentErrorReport = true;
        }
        // Reset after every outcome so the window leaves the sending label and shows either the
        // sent message or the unchanged form.
        _sendingErrorReport = false;
    }
}
