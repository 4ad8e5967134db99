/*
 * Tracks one product's version state, client or editor, normal or test build: the installed date
 * read from the saved config, and the latest date, notes and download paths fetched from the
 * launcher server. Load is a coroutine that refreshes CurrentInstallFound, posts the installed
 * date, parses the reply and sets NeedsInstall or NeedsUpdate; Updater starts it for each of its
 * four instances and again after saving a new installed date. DrawPatchNotes must run inside an
 * OnGUI pass, as GUILayout requires.
 */
using UnityEngine;
using System;
using System.Diagnostics;
using System.Collections;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;

/// <summary>
/// This class is used as the updater gui object per version control object. Client, Editor.
/// </summary>

public class VersionInfo
{
	public string Type;
    public string Version;
    public string PatchNotes;
    public bool TestBuild;
    public string Platform;
    public string NewVersionDate;
    public string FullBuildFilePath;
    public string PatchesFilePath;

	public bool NeedsUpdate = false;
	public bool NeedsInstall = false;
	public bool CheckingVersion = false;
    public bool InfoLoaded = false;
    public bool NoVersionFound = false;
	public bool CurrentInstallFound = false;

    public string InstalledVersionDate = "0";
    Vector2 _notesScrollVec = Vector2.zero;

    public VersionInfo(string type, bool testbuild)
    {
        TestBuild = testbuild;

        Type = type;
        // Any type string other than client takes the editor dates.
        if (Type == "client")
        {
            if (TestBuild)
                InstalledVersionDate = ConfigMgr.Instance.Config.ClientTBVersionDate;
            else
                InstalledVersionDate = ConfigMgr.Instance.Config.ClientVersionDate;

        }
        else
        {
            if (TestBuild)
                InstalledVersionDate = ConfigMgr.Instance.Config.EditorTBVersionDate;
            else
                InstalledVersionDate = ConfigMgr.Instance.Config.EditorVersionDate;
        }
            
        // Every non-Windows system reports mac to the server.
        if (!GFunc.IsWindows)
            Platform = "mac";
        else
            Platform = "win";
    }

    public string TypeStr
    {
        get
        {
            if (Type == "client")
                return "Client";
            else
                return "Editor";
        }
    }

    /// <summary>
    /// InfoLoaded is lowered first and raised only at the end, so readers can wait on it; if the
    /// request fails, NeedsInstall and NeedsUpdate keep their previous values.
    /// </summary>
    public IEnumerator Load()
    {
        InfoLoaded = false;
        NoVersionFound = false;

        // Check whether or not a version directory is found
        if(GFunc.IsValidateInstallation(Type, TestBuild))
            CurrentInstallFound = true;
        else
        {
            CurrentInstallFound = false;
            // A missing or invalid install resets the date to 0, which is sent to the server and
            // forces NeedsInstall below.
            InstalledVersionDate = "0";
        }

        // Get Version Information From Server
        CheckingVersion = true;

        // Setup form data
        WWWForm _version_form = new WWWForm();

        _version_form.AddField( "action", "version_info" );
        _version_form.AddField( "type", Type );
        _version_form.AddField("test_build", TestBuild ? "1" : "0");
        _version_form.AddField( "platform", Platform );
        _version_form.AddField( "version_date", InstalledVersionDate );

        WWW _myPOST = new WWW(G_Data.LauncherURL, _version_form);
        yield return _myPOST;

        if (_myPOST.error == null)
        {
            // The reply is date/notes/version/full build path/patches path, with notes and both
            // paths URL-escaped; an empty first field means the server has no version for this
            // type, build and platform.
            string[] InfoParts = _myPOST.text.Split( '/' );

            if (InfoParts[0] == string.Empty)
            {
                // Both file paths keep whatever values an earlier load left in them.
                NewVersionDate = "0";
                Version = "Unknown";
                NoVersionFound = true;
            }
            else
            {
                NewVersionDate = InfoParts[0];
                PatchNotes = WWW.UnEscapeURL( InfoParts[1] );

                Version = InfoParts[2];

                FullBuildFilePath = WWW.UnEscapeURL( InfoParts[3] );
                PatchesFilePath = WWW.UnEscapeURL( InfoParts[4] );
            }

            // Installed date A against server date B gives an update when a patches path exists
            // and an install when it does not; equal dates need neither.
            if(InstalledVersionDate == "0")
            {
                NeedsInstall = true;
                NeedsUpdate = false;
            }
            else if(InstalledVersionDate != NewVersionDate)
            {
                // if we have a patch file, then update, but if not, install
                if(!string.IsNullOrEmpty(PatchesFilePath))
                {
                    NeedsInstall = false;
                    NeedsUpdate = true;
                }
                else
                {
                    NeedsInstall = true;
                    NeedsUpdate = false;
                }
            }
            else
            {
                NeedsInstall = false;
                NeedsUpdate = false;
            }

        }
        else
        {
            UnityEngine.Debug.LogError("Error Getting Version Info :: " + _myPOST.error);
        }
        CheckingVersion = false;

        InfoLoaded = true;
    }

    /// <summary>
    /// The scroll position persists in _notesScrollVec between frames, and the notes use the
    /// news_brief style of the current GUI skin.
    /// </summary>
    public void DrawPatchNotes(params GUILayoutOption[] options)
    {
        // Info
        _notesScrollVec = GUILayout.BeginScrollView(_notesScrollVec, options);
        GUILayout.Label(PatchNotes, GUI.skin.GetStyle("news_brief"));
        GUILayout.EndScrollView();
    }
}
