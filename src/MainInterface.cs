/*
 * Runs the launcher's login and main screens with Unity's immediate-mode GUI. Update starts a
 * one-time background download, whose end fades the login screen in and fills the fields from the
 * saved config. OnGUI draws either the login or the launcher, chosen by Section; that value
 * changes to LAUNCHER only in OnLoginComplete, which also fetches the Updater and Advertiser that
 * every launcher drawing method then reads. The launcher is a strip three screens wide holding the
 * client, editor and test-build panels, and iTween slides it sideways through OnScroll.
 */
using UnityEngine;
using System.Collections;

public class MainInterface : MonoBehaviour {
	public LAUNCHER_SECTION Section;
	public APP_SECTION AppSection;
	public GUISkin Skin;
	public Rect LoginBoxRect;
	public Texture2D SettingsIcon, PauseIcon, ResumeIcon, ListIcon;
	
	// misc
	private int ContentPadding = 5;
	
	// backgrounds
	private Texture2D LoginBackground;
	private Texture2D LauncherBackground;
	
	// login
	private float LoginOpacity;
	private bool shouldFocusUsername;
	
	// errors
	private string ErrorText = "This is an error";
	private float ErrorTextOpacity;
	
	
	// launcher
	private Rect _launcherContentRect;
	/// <summary>
	/// Panel rects are relative to _launcherContentRect because they are opened as nested GUILayout
	/// areas inside it.
	/// </summary>
	private Rect _clientContentRect, _editorContentRect, _testBuildsContentRect;
	private Rect _footerAreaRect;
	/// <summary>
	/// These flags decide which panels draw. All three are set true while a scroll runs, and
	/// OnScrollComplete then leaves only the panel that was scrolled to.
	/// </summary>
	private bool _showClientContent = true;
	private bool _showEditorContent = false;
	private bool _showTestBuildContent = false;
	
	// noninterface
	private News _clientNews, _editorNews;
	private Updater _updater;
	private bool IsBackgroundsDownloading;
	private bool IsBackgroundsDownloaded;
	private UserInfo _userInfo;
	public Advertiser AdvertGUI;
    public bool _isClientMode = true;
    private bool _showSavedUsers = false;
    /// <summary>
    /// An x of 0 means the saved-users button has not been placed yet. DrawLogin fills this rect on
    /// the first Repaint.
    /// </summary>
    private Rect _listBtnRect = new Rect(0, 0, 0, 0);
    private int InstallBtnWidth = 250;
    private Vector2 _savedUsersVec = Vector2.zero;
	
	void Start() {
		// Start lays the strip out from the screen size at that moment. With a 1024x768 screen the
		// strip is 3072x688 at y 30, so each panel is one screen wide: client at x 5 with width
		// 1009, editor at x 1029 and test builds at x 2053, each with width 1014. The footer then
		// sits at y 688 with height 80.
		_userInfo = new UserInfo();

		_launcherContentRect = new Rect(0, 30, Screen.width*3, Screen.height-80);
		_clientContentRect = new Rect(ContentPadding, 0, (_launcherContentRect.width/3)-(ContentPadding*3), _launcherContentRect.height);
		_editorContentRect = new Rect((_launcherContentRect.width/3)+ContentPadding, 0, (_launcherContentRect.width/3)-(ContentPadding*2), _launcherContentRect.height);
		_testBuildsContentRect = new Rect((_launcherContentRect.width/3)*2+ContentPadding, 0, (_launcherContentRect.width/3)-(ContentPadding*2), _launcherContentRect.height);
		_footerAreaRect = new Rect(0, _clientContentRect.y+_clientContentRect.height, Screen.width, Screen.height-(_clientContentRect.y+_clientContentRect.height));
	}
	
	void Update() {
		// The two flags let the download start only once. Update checks them on every frame, and
		// the coroutine clears the first and sets the second when it ends.
		if(!IsBackgroundsDownloading && !IsBackgroundsDownloaded) {
			IsBackgroundsDownloading = true;
			StartCoroutine(DownloadBackgrounds());
		}	
	}
	
	/// <summary>
	/// Scrolls to the named app only if it is not showing already, then reloads its version info.
	/// Because it uses _updater, it must not run before OnLoginComplete. Names other than client
	/// and editor are ignored.
	/// </summary>
	void RefreshVersionCheck(string AppName) {
		switch(AppName) {
		case "client":
            if (AppSection != APP_SECTION.CLIENT)
                ScrollScreenTo("client");

			StartCoroutine(_updater.ClientInfo.Load());
			break;
		case "editor":
            if(AppSection != APP_SECTION.EDITOR)
                ScrollScreenTo("editor");

			StartCoroutine(_updater.EditorInfo.Load());
            break;
        }
    }

    public UserInfo UInfo
    {
        get {
            return _userInfo;
        }
    }
	
	// backgrounds
	IEnumerator DownloadBackgrounds() {
		// The two images download one after the other. A failed request leaves its texture null,
		// but the flags are still set afterwards, so the GUI goes on either way.
		WWW BGWWW = new WWW(G_Data.LoginBGURL);
		yield return BGWWW;
		
		if(BGWWW.error == null) {		
			LoginBackground = BGWWW.texture;
		}
		BGWWW = new WWW(G_Data.MainBGURL);
		yield return BGWWW;
		
		if(BGWWW.error == null) {		
			LauncherBackground = BGWWW.texture;
		}
		IsBackgroundsDownloading = false;
		IsBackgroundsDownloaded = true;	
		// Fades LoginOpacity from 0 to 1 over 0.8 s after a 0.2 s delay, through the two callbacks
		// below that iTween calls by name.
		iTween.ValueTo(gameObject, iTween.Hash("from", 0.0f, "to", 1.0f, "time", 0.8f, "delay", 0.2f, "onupdate", "OnLoginFadeUpdate", "oncomplete", "OnLoginFadeComplete"));
	}
	
	// login fade stuff
	void OnLoginFadeUpdate(float val) {
		LoginOpacity = val;
	}
	
	void OnLoginFadeComplete() {
		// The check skips prefilling if the opacity did not end above zero. Otherwise it fills the
		// fields from the stored config and asks DrawLogin to focus the username box once.
		if(LoginOpacity != 0) {
			shouldFocusUsername = true;
			_userInfo.Username = ConfigMgr.Instance.Config.Username;
			_userInfo.Password = ConfigMgr.Instance.Config.Password;
            _userInfo.RememberMe = ConfigMgr.Instance.Config.RememberMe;
		}
	}
	
	// err fade stuff
	void OnErrorFade(float val) {
		ErrorTextOpacity = val;
	}
	
	/// <summary>
	/// Runs when the error fade ends. It clears the text and sets opacity back to 1, so the next
	/// error shows at full strength.
	/// </summary>
	void OnErrorFadeComplete() {
		ErrorText = string.Empty;
		ErrorTextOpacity = 1.0f;
	}
	
	/// <summary>
	/// Switches to the launcher section. _updater and AdvertGUI are looked up first, because
	/// DrawLauncher reads both on its first frame. The news objects are only created here, and
	/// DrawLauncher loads them later.
	/// </summary>
	void OnLoginComplete() {
		_clientNews = new News("client");
		_editorNews = new News("editor");

        ConfigMgr.Instance.Config.SaveLoginInfo(_userInfo.Username, _userInfo.Password, _userInfo.RememberMe);
		
		_updater = GameObject.Find("Class Objects").GetComponent("Updater") as Updater;
		AdvertGUI = GameObject.Find("Class Objects").GetComponent("Advertiser") as Advertiser;
		Section = LAUNCHER_SECTION.LAUNCHER;
	}
	
	void OnLoginFail(string reason) {
		ErrorText = reason;
		ErrorTextOpacity = 1.0f;
		// Named err_txt_fader so that DrawLogin can stop it. The message stays for 5 s, then fades
		// to 0 over 1 s and is cleared in OnErrorFadeComplete.
		iTween.ValueTo(gameObject, iTween.Hash("name", "err_txt_fader", "from", 1f, "to", 0f, "time", 1f, "delay", 5f, "onupdate", "OnErrorFade", "oncomplete", "OnErrorFadeComplete"));
	}

	void OnGUI() {
		if(Skin != null)
			GUI.skin = Skin;
		
		// Shows the loading text only while the download coroutine runs.
		if(!IsBackgroundsDownloaded && IsBackgroundsDownloading) {
			GUI.Label(new Rect(0, Screen.height/2 - 10, Screen.width, 20), "Loading...", GUI.skin.GetStyle("loading_text"));
		} else {
			switch(Section) {
			case LAUNCHER_SECTION.LOGIN:
				// GUI.color's alpha carries the fade to everything drawn until it is reset to
				// white after DrawLogin.
				GUI.color = new Color(1, 1, 1, LoginOpacity);			
				GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), LoginBackground);
				DrawLogin();	
				GUI.color = Color.white;
				break;
			case LAUNCHER_SECTION.LAUNCHER:
				GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), LauncherBackground);
				DrawLauncher();
				break;
			}
		}
		
		// Drawn outside the switch, so the version label shows on every screen, the loading screen
		// included.
		GUI.Label(new Rect(Screen.width-100, 2, 95, 20), G_Data.LauncherVersion, GUI.skin.GetStyle("version_label"));
	}
	
	// login not an area stuff
	void DrawLogin() {
		// Focus can only be set during OnGUI, so the request from OnLoginFadeComplete is carried
		// out here and then cleared so it happens just once.
		if(shouldFocusUsername) {
			shouldFocusUsername = false;
			GUI.FocusControl("username");
		}
		
		// Return on the username field moves to the password field; anywhere else it submits,
		// unless a login is already being handled.
		if(Event.current.type == EventType.keyDown && Event.current.keyCode == KeyCode.Return) {
			if(GUI.GetNameOfFocusedControl() == "username") {
				GUI.FocusControl("password");
			} else if(!_userInfo.HandlingLogin) {
				StartCoroutine(_userInfo.Login());
			}
		}	
		
		// The error label uses its own alpha so it can fade on its own while the login box stays
		// opaque.
		GUI.color = new Color(1, 1, 1, ErrorTextOpacity);
		GUI.Label(new Rect(0, LoginBoxRect.y + (LoginBoxRect.height/2) - 20, Screen.width - LoginBoxRect.x, 20), ErrorText, GUI.skin.GetStyle("errortext"));	
		GUI.color = Color.white;
        
		GUILayout.BeginArea(LoginBoxRect);
		// The control name is matched by the focus code above and by the Return key handling.
		GUI.SetNextControlName("username");
		GUILayout.Label("Username");
		_userInfo.Username = GUILayout.TextField(_userInfo.Username);

        // GetLastRect is only valid during Repaint, so the rect is taken on the first Repaint
        // after the username field is laid out. It is then moved into screen coordinates by adding
        // the area origin. For example, a LoginBoxRect at (400, 300) and a field at (0, 20) give a
        // 20x20 button at (375, 320), just left of the field.
        if (_listBtnRect.x == 0 && Event.current.type == EventType.Repaint)
        {
            Rect lastRect = GUILayoutUtility.GetLastRect();
            _listBtnRect = new Rect(LoginBoxRect.x + lastRect.x - 25, LoginBoxRect.y + lastRect.y, 20, 20);
        }

		GUI.SetNextControlName("password");
		GUILayout.Label("Password");
	    _userInfo.Password = GUIControls.PasswordField(_userInfo.Password, "*", null);		
		GUILayout.BeginHorizontal();
		// While a login is running, the Quit, Forgot Password and Login buttons are replaced by a
		// status label.
		if(_userInfo.HandlingLogin) {
			GUILayout.Label("Connecting...");
		} else {
			if(GUILayout.Button("Quit")) {
				Application.Quit();
			}
			if(GUILayout.Button("Forgot Password")) {
				Application.OpenURL("http://www.launcher.example/index.php?page=forgot");
			}
			if(GUILayout.Button("Login")) {
				StartCoroutine(_userInfo.Login());
			}
		}
		
		GUILayout.EndHorizontal();
		GUILayout.Space(5);
		_userInfo.RememberMe = GUILayout.Toggle(_userInfo.RememberMe, "Remember me");
		GUILayout.EndArea();
		
		// Any edit to a login control clears a showing error at once. It stops the pending fade by
		// name so the fade's complete callback does not run later.
		if(GUI.changed && ErrorTextOpacity > 0) {
			iTween.StopByName("err_txt_fader");
			ErrorTextOpacity = 0;
			ErrorText = string.Empty;
		}
		
		if(GUI.Button(new Rect(15, Screen.height-30, 230, 20), "Need an Account? Register here.")) {
			Application.OpenURL("http://www.launcher.example/index.php?page=join");
		}

        // Drawn with GUI.Button in screen coordinates, after the login area has closed, using the
        // rect taken from layout above. Until that rect is set, the button is zero-sized.
        if (GUI.Button(_listBtnRect, new GUIContent(ListIcon, "Saved Users")))
        {
            _showSavedUsers = !_showSavedUsers;
        }

        DrawSavedUserList();
		
		// tool tip, this could go elsewhere
		GUIControls.FloatTip();
	}

    /// <summary>
    /// Draws the saved-user list 205 px to the left of the list button. Picking a name copies that
    /// user's credentials into the fields, saves them with the current Remember me value and closes
    /// the list.
    /// </summary>
    private void DrawSavedUserList()
    {
        if (!_showSavedUsers)
            return;

        Rect listRect = new Rect(_listBtnRect.x - 205, _listBtnRect.y, 200, 120);

        GUILayout.BeginArea(listRect);
        _savedUsersVec = GUILayout.BeginScrollView(_savedUsersVec);

        foreach (SerializedUserInfo u in ConfigMgr.Instance.Config.SavedUsers)
        {
            GUILayout.BeginHorizontal(); 
            if (GUILayout.Button(u.Username))
            {
                _userInfo.Username = u.Username;
                _userInfo.Password = u.Password;

                ConfigMgr.Instance.Config.SaveLoginInfo(_userInfo.Username, _userInfo.Password, _userInfo.RememberMe);
                _showSavedUsers = false;
            }

            // The remove button closes the horizontal group, the scroll view and the area before
            // removing the user. It then returns at once, so the Begin and End calls stay balanced
            // and the loop does not go on over the changed collection.
            if (GUILayout.Button(new GUIContent("X", "Remove Saved User"), GUILayout.Width(25)))
            {
                GUILayout.EndHorizontal();
                GUILayout.EndScrollView();
                GUILayout.EndArea();
                
                ConfigMgr.Instance.Config.RemoveSavedUser(u);
                return;
            }

            GUILayout.EndHorizontal();
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }
	
	/// <summary>
	/// The strip's target x is minus the screen width times the panel index: 0 for the client, -W
	/// for the editor and -2W for test builds. All panels are made visible for the slide so the
	/// ones passing by stay drawn, and OnScrollComplete hides them again using the AppSection set
	/// here.
	/// </summary>
	void ScrollScreenTo(APP_SECTION section) {
		float from = _launcherContentRect.x;
		float to = 0;
		switch(section) {
		case APP_SECTION.CLIENT:
			to = 0;	
			break;
		case APP_SECTION.EDITOR:
			to = -Screen.width;
			break;
		case APP_SECTION.TESTBUILDS:
			to = -(Screen.width*2);
			break;
		}	
		AppSection = section;
		
		_showEditorContent = _showClientContent = _showTestBuildContent = true;
		
		iTween.ValueTo(gameObject, iTween.Hash("from", from, "to", to, "time", 1f, "easetype", "easeInOutExpo", "onupdate", "OnScroll", "oncomplete", "OnScrollComplete"));
	}

    /// <summary>
    /// Sets AppSection too, so OnScrollComplete shows the panel scrolled to.
    /// </summary>
    void ScrollScreenTo(string AppName)
    {
        // Does the same for client and editor, and also sets _isClientMode. Any other name, test
        // builds included, does nothing.
        switch (AppName)
        {
            case "client":
                _showEditorContent = _showClientContent = _showTestBuildContent = true;
                _isClientMode = true;
                AppSection = APP_SECTION.CLIENT;
                
                iTween.ValueTo(gameObject, iTween.Hash("from", _launcherContentRect.x, "to", 0f, "time", 1f, "easetype", "easeInOutExpo", "onupdate", "OnScroll", "oncomplete", "OnScrollComplete"));
                break;
            case "editor":
                _showEditorContent = _showClientContent = _showTestBuildContent = true;
                _isClientMode = false;
                AppSection = APP_SECTION.EDITOR;
                
                iTween.ValueTo(gameObject, iTween.Hash("from", _launcherContentRect.x, "to", (float)-Screen.width, "time", 1f, "easetype", "easeInOutExpo", "onupdate", "OnScroll", "oncomplete", "OnScrollComplete"));
                break;
        }
	}
	
	/// <summary>
	/// iTween hands the tweened float value to this parameter by message, so it takes a float.
	/// </summary>
	void OnScroll(float val) {
		_launcherContentRect.x = val;
	}
	
	/// <summary>
	/// Leaves only the panel for the current AppSection visible, so the two panels that are off
	/// screen are not laid out on every frame.
	/// </summary>
	void OnScrollComplete() {
		switch(AppSection) {
		case APP_SECTION.CLIENT:
			_showEditorContent = false;
			_showTestBuildContent = false;
			_showClientContent = true;
			break;
		case APP_SECTION.EDITOR:
			_showEditorContent = true;
			_showTestBuildContent = false;
			_showClientContent = false;
			break;
		case APP_SECTION.TESTBUILDS:
			_showEditorContent = false;
			_showTestBuildContent = true;
			_showClientContent = false;
			break;
		}
	}
	
	/// <summary>
	/// The tab buttons in the top bar switch panels only when the updater is idle. The Button call
	/// comes first in each condition so the tab is still drawn while an install is running.
	/// </summary>
	void DrawLauncher() {
		GUILayout.BeginHorizontal(GUILayout.Width(200));
		
		// client
		GUIStyle style = GUI.skin.GetStyle("client_btn");
		if(AppSection == APP_SECTION.CLIENT) {
			style = GUI.skin.GetStyle("client_btn_selected");
		}
		if(GUILayout.Button(string.Empty, style) && _updater.IsIdle) {
			ScrollScreenTo(APP_SECTION.CLIENT);
		}
	
		// editor
		style = GUI.skin.GetStyle("editor_btn");
		if(AppSection == APP_SECTION.EDITOR) {
			style = GUI.skin.GetStyle("editor_btn_selected");
		}
		if(GUILayout.Button(string.Empty, style) && _updater.IsIdle) {
			ScrollScreenTo(APP_SECTION.EDITOR);
		}
	
		// testbuilds if tester
		if(_userInfo.IsTester) {
			style = GUI.skin.GetStyle("testbuild_btn");
			if(AppSection == APP_SECTION.TESTBUILDS) {
				style = GUI.skin.GetStyle("testbuild_btn_selected");
			}
			if(GUILayout.Button(string.Empty, style) && _updater.IsIdle) {
				ScrollScreenTo(APP_SECTION.TESTBUILDS);
			}
		}
	
		// user id text
		GUIControls.DropShadowLabel(new GUIContent("Welcome, " + _userInfo.Username), GUI.skin.GetStyle("top_header"));
	
		GUILayout.EndHorizontal();
	
		GUILayout.BeginArea(_launcherContentRect);
		
		// client content
		if(_showClientContent) {
			// News loads lazily the first time its panel shows. The IsLoaded and IsLoading checks
			// make sure the GetNews coroutine starts just once.
			if(!_clientNews.IsLoaded && !_clientNews.IsLoading)
				StartCoroutine(_clientNews.GetNews());
			
			GUILayout.BeginArea(_clientContentRect);
			GUILayout.BeginHorizontal();
			
			GUILayout.BeginVertical(GUILayout.Width(380));	
			GUILayout.Space(20);
			_clientNews.Draw(GUILayout.Width(380), GUILayout.Height(300));
			GUILayout.Space(10);
			AdvertGUI.Draw(380, 145);
			GUILayout.EndVertical();
			
			GUILayout.Space(20);
			GUILayout.BeginVertical(GUILayout.Width(380));			
			GUIControls.DropShadowLabel(new GUIContent(_updater.ClientInfo.Version + " Patch Notes"), GUI.skin.GetStyle("loading_text"), GUILayout.Width(380));
			_updater.ClientInfo.DrawPatchNotes(GUILayout.Width(380), GUILayout.Height(450));
			GUILayout.EndVertical();
			GUILayout.EndHorizontal();
			GUILayout.EndArea();
		}
		
		// editor content	
		if(_showEditorContent) {
			GUILayout.BeginArea(_editorContentRect);
			
			if(!_editorNews.IsLoaded && !_editorNews.IsLoading)
				StartCoroutine(_editorNews.GetNews());
			
			GUILayout.BeginHorizontal();
			GUILayout.BeginVertical(GUILayout.Width(380));	
			GUILayout.Space(20);
			_editorNews.Draw(GUILayout.Width(380), GUILayout.Height(300));
			GUILayout.Space(10);
			AdvertGUI.Draw(380, 145);
			GUILayout.EndVertical();
			
			GUILayout.Space(20);	
			GUILayout.BeginVertical(GUILayout.Width(380));
			// Only creators get the editor patch notes. Everyone else gets an explanation and a
			// button that opens the developer page in the browser and then quits the launcher.
			if(_userInfo.IsCreator) {
				GUIControls.DropShadowLabel(new GUIContent(_updater.EditorInfo.Version + " Patch Notes"), GUI.skin.GetStyle("loading_text"), GUILayout.Width(380));
				_updater.EditorInfo.DrawPatchNotes(GUILayout.Width(380), GUILayout.Height(450));				
			} else {
				GUILayout.Label("The RalleVia Online editor is a separate program that allows Developers to submit 2D and 3D content to the catalog. You can create new products such as environments, objects, clothing, avatar skin, hair and more.\n\n Before you can download the Editor and get started creating all those awesome new products you will need to become a Developer. \n\n Click the button below to get started.", GUI.skin.GetStyle("tooltip_wordwrap"));
				
				if(GUILayout.Button("Become a Developer")) {
					GFunc.OpenWebPage("http://www.launcher.example/index.php?page=develop", _userInfo);
					Application.Quit();
				}
			}
			GUILayout.EndVertical();					
			GUILayout.EndHorizontal();
			
			GUILayout.EndArea();
		}
		
		// testbuilds content
		if(_showTestBuildContent) {			
			GUILayout.BeginArea(_testBuildsContentRect);
			GUILayout.BeginHorizontal();
			GUILayout.BeginVertical(GUILayout.Width(380));			
			GUIControls.DropShadowLabel(new GUIContent("Client Test Build"), GUI.skin.GetStyle("loading_text"), GUILayout.Width(380));
			// When no test version exists, the only action offered is removing an install that is
			// already there.
			if(_updater.ClientTBInfo.NoVersionFound) {
				GUILayout.Label("Client Test Build not available at this time.", GUI.skin.GetStyle("tooltip_wordwrap"), GUILayout.Height(100));
				GUILayout.Space(5);
				if(_updater.ClientTBInfo.CurrentInstallFound) {
					if(GUILayout.Button("Remove Previous Test Client", GUI.skin.GetStyle("install_btn"))) {
						GFunc.RemoveAppFolder("client", true);
					}
				}
			} else {
				_updater.ClientTBInfo.DrawPatchNotes(GUILayout.Width(380), GUILayout.Height(200));
		
				// Disables the install and launch buttons while the updater is busy. GUI.enabled
				// is set back to true after these buttons so the rest of the GUI stays active.
				if(!_updater.IsIdle) {
					GUI.enabled = false;
				}
				
				GUILayout.Space(5);
				// An install or update takes priority. Launch is only offered when neither is
				// needed, and it passes true to start the test build.
				if(_updater.ClientTBInfo.NeedsInstall || _updater.ClientTBInfo.NeedsUpdate) {
					if(GUILayout.Button("Install/Update Test Client", GUI.skin.GetStyle("install_btn"), GUILayout.Height(30))) {
						_updater.HandleInstall("client", true);
					}
				} else {
					if(GUILayout.Button("Launch Test Client " + _updater.ClientTBInfo.Version, GUI.skin.GetStyle("install_btn"), GUILayout.Height(30))) {
						GFunc.LaunchApp(_userInfo, "client", true);
					}
				}
				GUI.enabled = true;
			}
			GUILayout.EndVertical();
			
			GUILayout.BeginVertical(GUILayout.Width(380));
			GUIControls.DropShadowLabel(new GUIContent("Editor Test Build"), GUI.skin.GetStyle("loading_text"), GUILayout.Width(380));
			if(_updater.EditorTBInfo.NoVersionFound) {
				GUILayout.Label("Editor Test Build not available at this time.", GUI.skin.GetStyle("tooltip_wordwrap"), GUILayout.Height(100));
				GUILayout.Space(5);
				if(_updater.EditorTBInfo.CurrentInstallFound) {
					if(GUILayout.Button("Remove Previous Test Editor", GUI.skin.GetStyle("install_btn"))) {
						GFunc.RemoveAppFolder("editor", true);
					}
				}
			} else {
				_updater.EditorTBInfo.DrawPatchNotes(GUILayout.Width(380), GUILayout.Height(200));
		
				if(!_updater.IsIdle) {
					GUI.enabled = false;
				}
				
				GUILayout.Space(5);
				if(_updater.EditorTBInfo.NeedsInstall || _updater.EditorTBInfo.NeedsUpdate) {
					if(GUILayout.Button("Install/Update Test Editor", GUI.skin.GetStyle("install_btn"), GUILayout.Height(30))) {
						_updater.HandleInstall("editor", true);
					}
				} else {
					if(GUILayout.Button("Launch Test Editor " + _updater.EditorTBInfo.Version, GUI.skin.GetStyle("install_btn"), GUILayout.Height(30))) {
						GFunc.LaunchApp(_userInfo, "editor", true);
					}
				}
				GUI.enabled = true;
			}
			GUILayout.EndVertical();
			
			GUILayout.EndHorizontal();
			GUILayout.EndArea();
		}
		
		GUILayout.EndArea();
		
		// The footer is drawn after the strip's area has closed, so it stays fixed while the
		// panels slide.
		DrawFooterArea();
	}
	
	
	
	// lower content area of launcher
	void DrawFooterArea() {
		GUI.Box(_footerAreaRect, string.Empty);
		// BeginGroup makes the footer's child rects relative to its top-left corner, so the y
		// values below are measured against the footer's height.
		GUI.BeginGroup(_footerAreaRect);	
		
		if(GUI.Button(new Rect(10, _footerAreaRect.height/2 - 24, 48, 48), new GUIContent(string.Empty, SettingsIcon, "Tools"))) {
			// Sends Show to every component on this GameObject. The tools window is expected to be
			// one of them.
			SendMessage("Show");
		}
	
		DrawFooterContent();
		
		GUI.EndGroup();
		
		// tool tip, this could go elsewhere
		GUIControls.FloatTip();
	}
	
	/// <summary>
	/// Picks the version info for the current panel. Test builds, and the editor for users who are
	/// not creators, leave it null, so no main install, update or launch button is drawn for them.
	/// </summary>
	void DrawFooterContent() {
		VersionInfo appInfo = null;
		switch(AppSection) {
		case APP_SECTION.CLIENT:
			appInfo = _updater.ClientInfo;
			break;
		case APP_SECTION.EDITOR:
			if(_userInfo.IsCreator)
				appInfo = _updater.EditorInfo;
			break;
		}
		
		if(appInfo != null) {
			// Half the button width, used to center it. With the width of 250 and a 1024 px
			// screen, the button's x is 512 - 125 = 387.
			int offset = InstallBtnWidth/2;
			
			if(appInfo.CheckingVersion) {
				GUIControls.DropShadowLabel(new Rect(0, 40, Screen.width, 20), new GUIContent("Checking For " + appInfo.TypeStr + " Updates..."), GUI.skin.GetStyle("loading_text"));
			}
			if(appInfo.InfoLoaded && _updater.IsIdle && AppSection != APP_SECTION.TESTBUILDS) {
				// Install comes before update, and update before launch. Launch appears only when
				// an install was found, so a version with nothing installed and nothing to do
				// shows no button.
				if(appInfo.NeedsInstall) {
					if(GUI.Button(new Rect(Screen.width/2 - offset, _footerAreaRect.height/2-25, InstallBtnWidth, 50), "Install " + appInfo.TypeStr + " " + appInfo.Version, GUI.skin.GetStyle("install_btn"))) {
						_updater.HandleInstall(appInfo.Type, false);
					}
				} else if(appInfo.NeedsUpdate) {
					if(GUI.Button(new Rect(Screen.width/2 - offset, _footerAreaRect.height/2-25, InstallBtnWidth, 50), "Update " + appInfo.TypeStr + " to " + appInfo.Version, GUI.skin.GetStyle("install_btn"))) {
						_updater.HandlePatch(appInfo.Type);
					}
				} else {
					if(appInfo.CurrentInstallFound && GUI.Button(new Rect(Screen.width/2 - offset, _footerAreaRect.height/2-25, InstallBtnWidth, 50), "Launch " + appInfo.TypeStr, GUI.skin.GetStyle("install_btn"))) {
						GFunc.LaunchApp(_userInfo, appInfo.Type, false);
					}
				}
			}
		}
	
		// status string and update progress bar
		if(!_updater.IsIdle) {
			GUI.Label(new Rect(70, _footerAreaRect.height/2-30, Screen.width - 150, 20), _updater.StatusStr);
			if(_updater.IsDownloading) {
				GUI.Label(new Rect(70, _footerAreaRect.height/2-30, Screen.width - 160, 20), _updater.ProgressTimeRemaining, GUI.skin.GetStyle("labelright"));
				Texture2D icon = PauseIcon;
				string hint = "Pause Download";
				if(_updater.IsDownloadPaused) {
					icon = ResumeIcon;
					hint = "Resume Download";
				}
				if(GUI.Button(new Rect(Screen.width - 60, _footerAreaRect.height/2 - 24, 48, 48), new GUIContent(icon, hint))) {
					_updater.ToggleDownloadPause();
				}
			}
			GUIControls.ProgressBar(new Rect(65, _footerAreaRect.height/2 - 11, Screen.width - 150, 30), _updater.Progress, _updater.ProgressPercentStr);
		}
	}
}
