using UnityEngine;
using System;
using System.Collections;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Generic;
using System.Threading;
using Debug = UnityEngine.Debug;

/// <summary>
/// Downloads and installs full builds and patches for the client and the editor.
/// </summary>

class Updater : MonoBehaviour
{
    VersionInfo _clientInfo;
    VersionInfo _clientTBInfo;
    VersionInfo _editorInfo;
    VersionInfo _editorTBInfo;
    UPDATER_STATE _state;
    string _status = string.Empty;
    FileStream _fileStream;

    TimeSpan EstimatedDownloadTime = TimeSpan.Zero;
    long ByteTransferRate = 0;
    int NumTransferRateChecks = 0;
    long BytesDownloaded = 0L;  // Bytes downloaded in this session, not total
    long TotalBytesDownloaded = 0L; // Total bytes downloaded, include any resume data
    long BytesToDownload = 0L; // Bytes to download for this session
    long TotalFileBytes = 0L; // Total file size in bytes

    Thread _downloadThread;
    string _downloadURL;
    string _downloadedFilePath;

    // installing
    float _extractProgress = 0;
    string _fileBeingExtracted = string.Empty;
    long _zipFileTotalSize = 0;
    long _zipFileByteProgress = 0L;
    long _fileExtractedBytes = 0L;

    // Patching
    string _fileBeingPatched = string.Empty;
    int _filesPatched = 0;
    int _filesToBePatched = 0;

    // monitors when we've completed an install or patch
    bool InstallComplete = false;
    bool PatchComplete = false;

    bool _downloadPaused = false;

    bool UpdatingTestBuild = false;

    string _activeType = string.Empty;

    /// <summary>
    /// Runs on the main thread while the download thread may still be writing. The partial file
    /// closed here stays on disk, and the next download resumes it with a range request.
    /// </summary>
    void OnApplicationQuit()
    {
        // kill the download thread if it's running
        if (_downloadThread != null)
        {
            _downloadThread.Abort();
            _downloadThread = null;
        }

        // Close file if it has been opened
        if (_fileStream != null)
        {
            _fileStream.Close();
            _fileStream.Dispose();
        }
    }

    /// <summary>
    /// DownloadFile, and the install or patch it calls, run on the background thread and only raise
    /// InstallComplete or PatchComplete. The version date is saved here on the main thread because
    /// UpdateInstalledVersionDate starts coroutines and writes the config.
    /// </summary>
    void Update()
    {
        // check if either a install or a patch has been completed this frame, if so update the install version date based on what it was
        if (InstallComplete || PatchComplete)
        {
            Debug.Log("[Updater] Install/Update complete.");
            UpdateInstalledVersionDate(_activeType);
            InstallComplete = false;
            PatchComplete = false;
            _state = UPDATER_STATE.IDLE;
        }
    }

    // options for type is 'client' and 'editor'
    void UpdateInstalledVersionDate(string type)
    {
        // For client
        if (type == "client")
        {
            Debug.Log("Saving Client Installed Version Date: " + _clientInfo.NewVersionDate);
            if (UpdatingTestBuild)
            {
                // The test build flag picks which of the pair gets the new date. It is cleared
                // only after a completed install or patch, so until then it keeps its value from
                // HandleInstall.
                ConfigMgr.Instance.Config.ClientTBVersionDate = _clientTBInfo.InstalledVersionDate = _clientTBInfo.NewVersionDate;
                StartCoroutine(_clientTBInfo.Load()); // reload the version information after patch or install
                UpdatingTestBuild = false; // reset this
            }
            else
            {
                ConfigMgr.Instance.Config.ClientVersionDate = _clientInfo.InstalledVersionDate = _clientInfo.NewVersionDate;
                StartCoroutine(_clientInfo.Load()); // reload the version information after patch or install
            }
        }

        // For editor
        if (type == "editor")
        {
            if (UpdatingTestBuild)
            {
                ConfigMgr.Instance.Config.EditorTBVersionDate = _editorTBInfo.InstalledVersionDate = _editorTBInfo.NewVersionDate;
                StartCoroutine(_editorTBInfo.Load()); // reload the version information after patch or install
                UpdatingTestBuild = false; // reset this
            }
            else
            {
                ConfigMgr.Instance.Config.EditorVersionDate = _editorInfo.InstalledVersionDate = _editorInfo.NewVersionDate;
                StartCoroutine(_editorInfo.Load()); // reload the version information after patch or install
            }
        }


        // Save runs for either type, so the date is persisted before the next start reads it in
        // the VersionInfo constructor. Any type other than 'client' or 'editor' saves the config
        // unchanged.
        ConfigMgr.Instance.Save();
    }


    #region PublicMembers
    /// <summary>
    /// IDLE, and any state not listed, gives an empty string.
    /// </summary>
    public string StatusStr
    {
        get
        {
            string _retString = string.Empty;

            switch (_state)
            {
                case UPDATER_STATE.DOWNLOAD_INSTALL:
                    {
                        if (_downloadPaused)
                            _retString = "Paused";
                        else
                            _retString = "Downloading... " + GFunc.GetFileSize(TotalBytesDownloaded) + " of " + GFunc.GetFileSize(TotalFileBytes) + " @ " + TransferSpeed + "/s";
                        break;
                    }
                case UPDATER_STATE.INSTALLING:
                    {
                        _retString = "Installing File " + _fileBeingExtracted + "...";
                        break;
                    }
                case UPDATER_STATE.DOWNLOAD_PATCH:
                    {
                        _retString = "Downlading Patch File";
                        break;
                    }
                case UPDATER_STATE.PATCHING:
                    {
                        _retString = "Patching File: " + _fileBeingPatched;
                        break;
                    }
            }

            return _retString;
        }
    }

    public bool IsIdle
    {
        get { return _state == UPDATER_STATE.IDLE; }
    }

    public bool IsDownloadPaused
    {
        get { return _downloadPaused; }
    }

    /// <summary>
    /// Only flips the flag. The download loop stops reading while it is set, SpeedCheck stops
    /// counting, and StatusStr shows Paused.
    /// </summary>
    public bool ToggleDownloadPause()
    {
        _downloadPaused = !_downloadPaused;
        return _downloadPaused;
    }

    /// <summary>
    /// A fraction from 0 to 1 for the current phase; zero counts are tested first so no phase
    /// divides by zero. Download progress includes resumed bytes: 40 MB already on disk plus 10 MB
    /// this session, out of 100 MB, gives 0.5.
    /// </summary>
    public float Progress
    {
        get
        {
            float _retFloat = 0;

            switch (_state)
            {
                case UPDATER_STATE.DOWNLOAD_INSTALL:
                    {
                        if (TotalBytesDownloaded != 0 && TotalFileBytes != 0)        
                            _retFloat = (float)TotalBytesDownloaded / TotalFileBytes;
                        else
                            _retFloat = 0;

                        break;
                    }
                case UPDATER_STATE.INSTALLING:
                    {
                        _retFloat = _extractProgress;
                        break;
                    }
                case UPDATER_STATE.DOWNLOAD_PATCH:
                    {
                        if (TotalBytesDownloaded != 0 && TotalFileBytes != 0)
                            _retFloat = (float)TotalBytesDownloaded / TotalFileBytes;
                        else
                            _retFloat = 0;

                        break;
                    }
                case UPDATER_STATE.PATCHING:
                    {
                        // Patching counts files against the manifest entry count, e.g. 3 of 12
                        // gives 0.25.
                        if(_filesToBePatched != 0 && _filesPatched != 0)
                            _retFloat = (float)_filesPatched / _filesToBePatched;
                        else
                            _retFloat = 0;

                        break;
                    }
            }

            return _retFloat;
        }
    }

    public string ProgressPercentStr
    {
        get
        {
            // e.g. a Progress of 0.456 becomes "46%".
            return Mathf.RoundToInt(Progress * 100) + "%";
        }
    }

    public bool IsDownloading
    {
        get
        {
            if (_state == UPDATER_STATE.DOWNLOAD_INSTALL || _state == UPDATER_STATE.DOWNLOAD_PATCH)
                return true;
            else
                return false;
        }
    }

    public string ProgressTimeRemaining
    {
        get
        {
            // The estimate is refreshed only on each read, so it is hidden while paused rather
            // than shown stale.
            if (_downloadPaused)
                return string.Empty;

            return GFunc.EstimatedTimeDisplay(EstimatedDownloadTime) + " Remaining";
        }
    }

    public string TransferSpeed
    {
        get{ return GFunc.GetFileSize(ByteTransferRate); }
    }
	
	/// <summary>
	/// The VersionInfo constructors read the installed dates from ConfigMgr, so they come after the
	/// config check. The four Load coroutines run side by side, and each sets its own InfoLoaded.
	/// </summary>
	IEnumerator Start()
	{
        if (!ConfigMgr.Instance.IsLoaded)
            yield return null;

        _clientInfo = new VersionInfo("client", false);
        StartCoroutine(_clientInfo.Load());

        _clientTBInfo = new VersionInfo("client", true);
        StartCoroutine(_clientTBInfo.Load());

        _editorInfo = new VersionInfo("editor", false);
        StartCoroutine(_editorInfo.Load());

        _editorTBInfo = new VersionInfo("editor", true);
        StartCoroutine(_editorTBInfo.Load());
	}

    public VersionInfo ClientInfo
    {
        get { return _clientInfo; }
    }

    public VersionInfo ClientTBInfo
    {
        get { return _clientTBInfo; }
    }

    public VersionInfo EditorInfo
    {
        get { return _editorInfo; }
    }

    public VersionInfo EditorTBInfo
    {
        get { return _editorTBInfo; }
    }

    // type can be 'client' or 'editor'
	public void HandleInstall( string type, bool TestBuild )
	{
	    // Kept until the install completes. UpdateInstalledVersionDate then uses it to pick which
	    // date to save.
	    UpdatingTestBuild = TestBuild;

        _downloadURL = G_Data.ServerURL;

        _activeType = type;

        // client since client handles the rest of the clients
        if (_activeType == "client")
        {
            if(UpdatingTestBuild)
                _downloadURL += _clientTBInfo.FullBuildFilePath;
            else
                _downloadURL += _clientInfo.FullBuildFilePath;
        }

        // editor
        if (_activeType == "editor")
        {
            if(UpdatingTestBuild)
                _downloadURL += _editorTBInfo.FullBuildFilePath;
            else
                _downloadURL +=  _editorInfo.FullBuildFilePath;
        }
		
		// Full builds always use this one path under the working directory. Any file already there
		// is treated as a partial download and resumed.
		_downloadedFilePath = Path.Combine(Environment.CurrentDirectory, "download" + Path.DirectorySeparatorChar + G_Data.FullBuildFile);
		
		// Set Updater State
		_state = UPDATER_STATE.DOWNLOAD_INSTALL;
	
		// Begin Download Thread
		_downloadThread = new Thread(DownloadFile);
		// The install that follows the download runs on this thread too. State and progress fields
		// are written there and read by the GUI on the main thread.
		_downloadThread.Start();

        // Begin Speed Check Thread
        StartCoroutine(SpeedCheck());
	}

    // type can be 'client' or 'editor'
    public void HandlePatch(string type)
    {
        // Patches always use the non-test version info, and ApplyPatch targets the non-test
        // install folder. Any type other than 'client' is treated as the editor.
        _downloadURL = G_Data.ServerURL;

        // client since client handles the rest of the clients
        _activeType = type;

        if (_activeType == "client")
        {
            _downloadURL += _clientInfo.PatchesFilePath;
        }
        // editor
        else
        {
            _downloadURL += _editorInfo.PatchesFilePath;
        }

        // Patch archives use their own fixed path, so a partial patch download is resumed the same
        // way as a full build.
        _downloadedFilePath = Path.Combine(Environment.CurrentDirectory, "download" + Path.DirectorySeparatorChar + G_Data.PatchZipFile);

        // Set Updater State
        _state = UPDATER_STATE.DOWNLOAD_PATCH;

        // Begin Download Thread
        _downloadThread = new Thread(DownloadFile);
        _downloadThread.Start();

        // Begin Speed Check Thread
        StartCoroutine(SpeedCheck());
    }

    /// <summary>
    /// Reschedules itself every second while a download state holds, so each check is about one
    /// second apart.
    /// </summary>
    public IEnumerator SpeedCheck()
    {
        if (!IsDownloadPaused)
        {
            // The rate is this session's bytes over the number of unpaused checks, e.g. 6,000,000
            // bytes after 3 checks gives 2,000,000 bytes per second.
            NumTransferRateChecks++;
            if (BytesDownloaded > 0)
                ByteTransferRate = BytesDownloaded / NumTransferRateChecks;
        }

        // Ends once the state leaves the download states, which ends the chain started by
        // HandleInstall or HandlePatch.
        if (_state == UPDATER_STATE.DOWNLOAD_INSTALL || _state == UPDATER_STATE.DOWNLOAD_PATCH)
        {
            yield return new WaitForSeconds(1f);
            StartCoroutine(SpeedCheck());
        }
    }

    /// <summary>
    /// Runs on the download thread. Resumes from whatever is already on disk at
    /// _downloadedFilePath, then hands off to install or patch based on the state set before the
    /// thread started.
    /// </summary>
    public void DownloadFile()
    {
        // Create temp download directory if it doesn't already exist
        if (!Directory.Exists(Path.GetDirectoryName(_downloadedFilePath)))
            Directory.CreateDirectory(Path.GetDirectoryName(_downloadedFilePath));

        long tempBytes = 0;

       // Open, Set Append, or Create File
        if(File.Exists(_downloadedFilePath))
        {
            tempBytes = new FileInfo(_downloadedFilePath).Length;
            // Append mode writes only at the end, so new bytes follow the tempBytes already saved.
            // The Range header below asks the server to start at that same offset.
            _fileStream = File.Open(_downloadedFilePath, FileMode.Append);
            if (tempBytes > 0)
                _fileStream.Seek(tempBytes, SeekOrigin.Begin); // Set the file stream position (0 is default)
        }
        else
            _fileStream = File.Create(_downloadedFilePath);

        HttpWebRequest _httpRequest = WebRequest.Create(_downloadURL) as HttpWebRequest;

        // If temp file is greater than 0, add this as a range to make the server skip sending already downloaded files
        if (tempBytes > 0)
            _httpRequest.AddRange(tempBytes);

        HttpWebResponse _httpResponse = null;

        try
        {
            _httpResponse = _httpRequest.GetResponse() as HttpWebResponse;
            // Get Content Length Stat
            BytesToDownload = GFunc.WebFileSize(_httpResponse.Headers);
        }
        catch (System.Exception error)
        {
            UnityEngine.Debug.Log("Error Getting Request Response :: " + error.ToString());
            BytesToDownload = 0;

            // Only a range past the end (416) means the file is already whole; any other failure
            // installs nothing and leaves the updater idle.
            HttpWebResponse _errorResponse = error is WebException ? ((WebException)error).Response as HttpWebResponse : null;
            if (_errorResponse == null || _errorResponse.StatusCode != HttpStatusCode.RequestedRangeNotSatisfiable)
                _state = UPDATER_STATE.IDLE;
        }

        // Store this in stats
        TotalFileBytes = tempBytes + BytesToDownload;
        // Session counters restart while the total begins at the bytes on disk. With a range
        // request the content length covers only the rest, so 40 MB saved plus a 60 MB content
        // length gives a TotalFileBytes of 100 MB.
        BytesDownloaded = 0;
        NumTransferRateChecks = 0;
        TotalBytesDownloaded = tempBytes;

        // Zero comes from a failed request, handled above, or from a zero content length. The
        // state checks below then decide whether anything is installed.
        if (BytesToDownload == 0)
        {
            _fileStream.Close();
            _fileStream.Dispose();
            if (_httpResponse != null)
                _httpResponse.Close();

            // Begin Install
            if (_state == UPDATER_STATE.DOWNLOAD_INSTALL)
            {
                _state = UPDATER_STATE.INSTALLING;
                InstallFullVersion(_activeType);
            }
            if (_state == UPDATER_STATE.DOWNLOAD_PATCH)
            {
                _state = UPDATER_STATE.PATCHING;
                ApplyPatch(_activeType);
            }
            return; // return since we don't need to download anything
        }

        Stream _stream = _httpResponse.GetResponseStream();

        byte[] _bytesArray = new byte[G_Data.BufferSize];
        long _byteAmount = 0;

        // Push Read Time
        DateTime _estTimeStart = DateTime.Now;

        do
        {
            // continue jumps to the while test with the last read's count, so the loop spins
            // without reading until the pause is lifted.
            if (_downloadPaused)
                continue;

            try
            {
                // read the next bytes from stream through the buffer in the byte array
                _byteAmount = _stream.Read(_bytesArray, 0, G_Data.BufferSize);

                // write those sections to the file
                _fileStream.Write(_bytesArray, 0, (int)_byteAmount);

                // Increment Stats
                BytesDownloaded += _byteAmount;
                TotalBytesDownloaded += _byteAmount;

                // Time Remaining
                TimeSpan _elapsedTimeSinceStart = DateTime.Now - _estTimeStart;
                // Remaining bytes over this session's average rate: 50 MB left after 10 MB in 5 s
                // (2 MB/s) gives 25 s.
                EstimatedDownloadTime = TimeSpan.FromSeconds((BytesToDownload - BytesDownloaded) / (BytesDownloaded / _elapsedTimeSinceStart.TotalSeconds));
            }
            catch
            {
                UnityEngine.Debug.LogError("Error Downloading Install File.");
                // Stop reading; the file is then short, so the check below installs nothing and the
                // part already written is resumed next time.
                break;
            }

        }
        while (_byteAmount > 0);

        // Close the file and cleanup
        _fileStream.Close();
        _fileStream.Dispose();
        // Cleared so OnApplicationQuit does not close it a second time.
        _fileStream = null;

        _stream.Close();
        _stream.Dispose();

        // A connection closed early ends the reads short of the file: install nothing then either.
        if (TotalBytesDownloaded < TotalFileBytes)
            _state = UPDATER_STATE.IDLE;

        // Begin Install
        if (_state == UPDATER_STATE.DOWNLOAD_INSTALL)
        {
            // The state is switched before the call so StatusStr and Progress report extraction
            // while it runs on this thread.
            _state = UPDATER_STATE.INSTALLING;
            InstallFullVersion(_activeType);
        }
        // Only one branch can run, since the install leaves the state at INSTALLING or IDLE.
        if (_state == UPDATER_STATE.DOWNLOAD_PATCH)
        {
            _state = UPDATER_STATE.PATCHING;
            ApplyPatch(_activeType);
        }
    }
	
	/// <summary>
	/// Extracts the full build into the platform install folder, overwriting files of the same
	/// name. It then deletes the archive and raises InstallComplete. An extraction failure sets
	/// IDLE and returns without raising it, so the old version date stays.
	/// </summary>
	void InstallFullVersion( string AppName ) 
	{
		Debug.Log ("Installing " + AppName);
	
		string _gameFolder = GFunc.PlatformInstallFolder(AppName, UpdatingTestBuild);

        // Create the game folder if it doesn't exist
        Debug.Log("Checking If App Folder Exists :: " + _gameFolder);
        if (!Directory.Exists(_gameFolder))
            Directory.CreateDirectory(_gameFolder);

        Debug.Log("Getting Zip Content Size for: " + _downloadedFilePath);
       // Total uncompressed size across all entries, used as the denominator for _extractProgress.
       _zipFileTotalSize = GFunc.ZipContentTotalBytes(_downloadedFilePath);

        // An archive with no content bytes still counts as installed: the download is deleted and
        // the new date is saved.
        if (_zipFileTotalSize == 0)
        {
            File.Delete(_downloadedFilePath);
            InstallComplete = true;
            return;
        }

        Debug.Log("Unzipping files to install...");
        using (FileStream fs = File.OpenRead(_downloadedFilePath))
        {
            ZipFile zf = null;

            try
            {
                zf = new ZipFile(fs);

                _zipFileByteProgress = 0;
                foreach (ZipEntry zipEntry in zf)
                {
                    if (!zipEntry.IsFile)
                        continue; //ignore directories

                    String entryName = zipEntry.Name;

                    _fileBeingExtracted = Path.GetFileName(entryName);

                    //create full directory path
                    String entryFileName = Path.Combine(_gameFolder, entryName);

                    // Entry names come from the archive and may hold '..' or absolute paths.
                    // Anything resolving outside the install folder is skipped, not written.
                    if (!IsInsideFolder(_gameFolder, entryFileName))
                    {
                        UnityEngine.Debug.LogError("Skipping zip entry outside of install folder: " + entryName);
                        continue;
                    }

                    string _fullDir = Path.GetDirectoryName(entryFileName);

                    if (_fullDir.Length > 0 && !Directory.Exists(_fullDir))
                        Directory.CreateDirectory(_fullDir);

                    byte[] buffer = new byte[G_Data.BufferSize];
                    int bytesRead = 0;

                    Stream zipStream = zf.GetInputStream(zipEntry);

                    // Manually write the file to disk to allow user defined read buffer size
                    using (FileStream streamWriter = File.Create(entryFileName))
                    {
                        do
                        {
                            try
                            {
                                bytesRead = zipStream.Read(buffer, 0, buffer.Length);
                                streamWriter.Write(buffer, 0, bytesRead);

                                _zipFileByteProgress += bytesRead;
                                // Progress across all entries: 30 MB written of 120 MB
                                // uncompressed gives 0.25.
                                _extractProgress = (float)_zipFileByteProgress / _zipFileTotalSize;
                            }
                            catch
                            {
                                UnityEngine.Debug.LogError("Error Extracting Zip Bytes.");
                                // Stop without marking it complete, so the version date is not saved.
                                _state = UPDATER_STATE.IDLE;
                                // Returning here still closes the output file and the ZipFile
                                // through the using and finally blocks. The archive stays on disk.
                                return;
                            }
                        }
                        while (bytesRead > 0);

                        // close the file stream from output
                        streamWriter.Close();
                    }

                    // mark the file as executable if not windows
                    if (!GFunc.IsWindows)
                    {
                        Process _chmodProcess = new Process();
                        // The path is wrapped in single quotes, and each quote inside it becomes
                        // '\'' so the name stays one argument. u=rwx sets only the owner's bits.
                        // Start is not waited on, so chmod may finish after later entries are
                        // written.
                        _chmodProcess.StartInfo = new ProcessStartInfo("chmod", "u=rwx '" + entryFileName.Replace("'", "'\\''") + "'");
                        _chmodProcess.Start();
                        _chmodProcess.Dispose();
                    }
                }
            }
            finally
            {
                if (zf != null)
                    zf.Close();
            }
        }

        // If installing the client, we need to check for the update directory

        if (AppName == "client" && GFunc.IsWindows)
        {
            Debug.Log("Checking for prevous windows client install and updating accordingly");
            
            // _installerDir is the parent of the install folder. Any snapshots there are copied
            // into the client folder, then its loose files and every other subfolder are deleted.
            string _installerDir = Path.GetDirectoryName(_gameFolder);
            string _installerSnapshots = Path.Combine(_installerDir, "snapshots");
            string _clientSnapshots = Path.Combine(_gameFolder, "snapshots");
            if (Directory.Exists(_installerSnapshots))
            {
                if (!Directory.Exists(_clientSnapshots))
                    Directory.CreateDirectory(_clientSnapshots);

                string[] _mySnapshots = Directory.GetFiles(_installerSnapshots);
                foreach (string _snapshot in _mySnapshots)
                {
                    // File.Copy without overwrite throws when the name already exists in the
                    // client snapshots folder.
                    File.Copy(_snapshot, Path.Combine(_clientSnapshots, Path.GetFileName(_snapshot)));
                }
            }

            // now remove all files in this directory
            foreach (string _file in Directory.GetFiles(_installerDir))
            {
                File.Delete(_file);
            }

            // remove all but the client and editor folders
            foreach (string _dir in Directory.GetDirectories(_installerDir))
            {
                string _baseDir = Path.GetFileName(_dir);
                // Every install folder name must be listed here, or that folder is deleted with
                // everything in it.
                if (_baseDir != "client" && _baseDir != "client_testbuild" && _baseDir != "editor" && _baseDir != "editor_testbuild")
                    Directory.Delete(_dir, true);
            }
        }

        // Delete the zip file, we no longer need it
        File.Delete(_downloadedFilePath);

        InstallComplete = true;
	}
	
    // returns true if path resolves to a location below baseFolder
    private static bool IsInsideFolder(string baseFolder, string path)
    {
        // GetFullPath resolves '..' before comparing, so base/../x becomes a sibling of base and
        // fails the test.
        string root = Path.GetFullPath(baseFolder);
        // The trailing separator stops a sibling such as C:\game2 from matching C:\game by prefix.
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            root += Path.DirectorySeparatorChar;
        // Windows paths compare ignoring case, others exactly.
        StringComparison comparison = GFunc.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return Path.GetFullPath(path).StartsWith(root, comparison);
    }

	/// <summary>
	/// Extracts the patch archive into download/patchdata and applies the manifest to the non-test
	/// install folder. It then removes the patch data and the archive and raises PatchComplete. An
	/// extraction failure or a missing manifest sets IDLE without raising it.
	/// </summary>
	void ApplyPatch( string AppName )
	{
        // Create a patch data folder to store our patch data in, patch the files, and delete the data directory.
        string _patchData = Path.Combine(Environment.CurrentDirectory, "download/patchdata");

        if (!Directory.Exists(_patchData))
            Directory.CreateDirectory(_patchData);
        
        // unzip that zip file to an empty patch data folder, we need this for patching
        using (FileStream fs = File.OpenRead(_downloadedFilePath))
        {
            ZipFile zf = null;

            try
            {
                zf = new ZipFile(fs);

                _zipFileByteProgress = 0;
                foreach (ZipEntry zipEntry in zf)
                {
                    if (!zipEntry.IsFile)
                        continue; //ignore directories

                    String entryName = zipEntry.Name;
                    _fileBeingExtracted = Path.GetFileName(entryName);

                    //create full directory path
                    String entryFileName = Path.Combine(_patchData, entryName);

                    if (!IsInsideFolder(_patchData, entryFileName))
                    {
                        UnityEngine.Debug.LogError("Skipping zip entry outside of patch data folder: " + entryName);
                        continue;
                    }

                    string _fullDir = Path.GetDirectoryName(entryFileName);

                    if (_fullDir.Length > 0 && !Directory.Exists(_fullDir))
                        Directory.CreateDirectory(_fullDir);

                    byte[] buffer = new byte[G_Data.BufferSize];
                    int bytesRead = 0;

                    Stream zipStream = zf.GetInputStream(zipEntry);

                    // Manually write the file to disk to allow user defined read buffer size
                    using (FileStream streamWriter = File.Create(entryFileName))
                    {
                        do
                        {
                            try
                            {
                                bytesRead = zipStream.Read(buffer, 0, buffer.Length);
                                streamWriter.Write(buffer, 0, bytesRead);

                                _zipFileByteProgress += bytesRead;
                                _extractProgress = (float)_zipFileByteProgress / _zipFileTotalSize;
                            }
                            catch
                            {
                                UnityEngine.Debug.LogError("Error Extracting Zip Bytes.");
                                // Stop without marking it complete, so the version date is not saved.
                                _state = UPDATER_STATE.IDLE;
                                return;
                            }
                        }
                        while (bytesRead > 0);

                        // close the file stream from output
                        streamWriter.Close();
                    }

                    // mark the file as executable if not windows
                    if (!GFunc.IsWindows)
                    {
                        Process _chmodProcess = new Process();
                        _chmodProcess.StartInfo = new ProcessStartInfo("chmod", "u=rwx '" + entryFileName.Replace("'", "'\\''") + "'");
                        _chmodProcess.Start();
                        _chmodProcess.Dispose();
                    }
                }
            }
            finally
            {
                if (zf != null)
                    zf.Close();
            }
        }


        // Open the .manifest file so we know which files need patching and how
        Dictionary<string, string> _patchFiles = GFunc.LoadPatchManifest(Path.Combine(_patchData, "patch.manifest"));

        // With no manifest, patchdata and the download stay on disk and no date is saved.
        if (_patchFiles == null)
        {
            _state = UPDATER_STATE.IDLE;
            return;
        }

        // Get the Target Game Folder to patch
        string _gameFolder = GFunc.PlatformInstallFolder(AppName, false);

        // Get all files in the game folder, including subdirectories
        DirectoryInfo _directory = new DirectoryInfo(_gameFolder);

        // Listed once before patching, so files added later in this method are not in the list.
        List<FileInfo> _directoryFilesList = new List<FileInfo>(_directory.GetFiles("*.*", SearchOption.AllDirectories));

        _filesToBePatched = _patchFiles.Count;
        _filesPatched = 0;

        // options for manifest will be 'replace', 'create', 'remove'
        foreach(FileInfo _file in _directoryFilesList)
        {
            foreach(KeyValuePair<string, string> _kvPair in _patchFiles)
            {
                // Each key names a file in patchdata. Its value is either a path relative to the
                // install folder, for files to patch, or 'create' / 'remove'. A value matches when
                // it is a substring of an installed file's full path.
                string _option = _kvPair.Value;
                string _searchedPath = _kvPair.Key;

                if(!GFunc.IsWindows)
                {
                    // Backslashes in manifest paths become '/' on other platforms so they combine
                    // and match there.
                    _searchedPath = _kvPair.Key.Replace("\\", "/");
                    _option = _kvPair.Value.Replace("\\", "/");
                }

                if(_file.FullName.Contains(_option))
                {
                    string _fullPathPatchAfter = Path.Combine(_gameFolder, _option); // file to patch

                    string _fullPathMovedCurrent = Path.Combine(Path.GetDirectoryName(_fullPathPatchAfter), Path.GetFileName(_fullPathPatchAfter) + "_old"); // name of file to patch after move

                    // The current file is moved aside because the patched output is created at its
                    // original path while the old bytes are still read as the source.
                    File.Move(_fullPathPatchAfter, _fullPathMovedCurrent);
                    string _fullPathPatchingFile = Path.Combine(_patchData, _searchedPath);

                    try
                    {
                        Debug.Log("Patching File: " + _fullPathPatchAfter + " from patch: " + _fullPathPatchingFile);
                        _fileBeingPatched = Path.GetFileName(_fullPathPatchAfter);
                        using (Stream _input = new FileStream(_fullPathMovedCurrent, FileMode.Open, FileAccess.Read, FileShare.Read),
                            _output = new FileStream(_fullPathPatchAfter, FileMode.Create))
                        {
                            // source, then Func<stream> patchfile, then complete file
                            BsDiff.BinaryPatchUtility.Apply(_input, () => new FileStream(_fullPathPatchingFile, FileMode.Open, FileAccess.Read, FileShare.Read), _output);
                        }
                        // The _old copy is deleted only after the patched file has been fully
                        // written.
                        _filesPatched++;
                        File.Delete(_fullPathMovedCurrent);
                    }
                    catch (System.Exception error)
                    {
                        UnityEngine.Debug.LogError("Error Applying Patch File " + Path.GetFileName(_fullPathPatchingFile) + " :: " + error.ToString());
                        if (File.Exists(_fullPathMovedCurrent))
                            File.Delete(_fullPathMovedCurrent);
                    }
                    
                    // delete the file we just patched
                    File.Delete(_fullPathPatchingFile);
                }
            }
        }

        // Iterate through the patch file and add new file
        foreach (KeyValuePair<string, string> _kvPair in _patchFiles)
        {
            string _option = _kvPair.Value;
            string _searchedPath = _kvPair.Key;

            if (!GFunc.IsWindows)
            {
                _searchedPath = _kvPair.Key.Replace("\\", "/");
                _option = _kvPair.Value.Replace("\\", "/");
            }

            // 'create' copies the file from patchdata to the same relative path under the install
            // folder.
            if (_option == "create")
            {
                Debug.Log("Creating New File: " + _searchedPath);
                string _fullPathPatchingFile = Path.Combine(_patchData, _searchedPath);
                string _fullPathPatchTarget = Path.Combine(_gameFolder, _searchedPath);
                // Copy does not overwrite, and the target directory must already exist.
                File.Copy(_fullPathPatchingFile, _fullPathPatchTarget);
            }
            if (_option == "remove")
            {
                string _fullPathPatchTarget = Path.Combine(_gameFolder, _searchedPath);
                // Missing targets are skipped, so a second remove of the same path does nothing.
                if(File.Exists(_fullPathPatchTarget))
                    File.Delete(_fullPathPatchTarget);
            }
        }

        // Remove our patch directory we just used
        Directory.Delete(_patchData, true);

        // Remove our downloaded zip file
        File.Delete(_downloadedFilePath);

        PatchComplete = true;
	}
    #endregion
}
