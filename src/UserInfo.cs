/*
 * Holds the launcher login input and the account flags parsed from the server reply, plus a small
 * serializable username and password pair. UserInfo.Login runs as a coroutine: it checks the two
 * fields, posts them to G_Data.LauncherURL, parses the slash-separated answer into the public
 * fields and reports the outcome through SendMessage to the GUI transform found at construction.
 * SerializedUserInfo stores its two strings under fixed keys for binary serialization and compares
 * by value.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Collections;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;

public class UserInfo
{
    // Data Keys
    public string MemberID = string.Empty;
    public string Username = string.Empty;
    public string Password = string.Empty;
    public bool RememberMe = false;
    public bool IsDenizen = false;
    public bool IsCreator = false;
    public bool IsTester = false;
    public string CreatorStateDate;

    public bool HandlingLogin = false;
    public Transform GUIObject;

	public UserInfo() 
	{
        // GameObject.Find returns null when no active object is named GUI, so constructing a
        // UserInfo before that object exists throws here; every later message from Login goes to
        // this transform.
        GUIObject = GameObject.Find("GUI").transform;
    }
	
	/// <summary>
	/// Empty fields end the coroutine before HandlingLogin is raised, so a caller polling that flag
	/// never sees it set for them.
	/// </summary>
	public IEnumerator Login()
	{
        // Check if pass and username are empty
        if (Username == string.Empty)
        {
            GUIObject.SendMessage("OnLoginFail", "Please enter username");
            yield break;
        }

        if (Password == string.Empty)
        {
            GUIObject.SendMessage("OnLoginFail", "Please enter password");
            yield break;
        }

        // Handle Login
        HandlingLogin = true;

        WWWForm _login_form = new WWWForm();
		_login_form.AddField("action", "login");
		_login_form.AddField("username", Username);
		_login_form.AddField("password", Password);

        // Make WWW (post) request
		WWW _myPOST = new WWW(G_Data.LauncherURL, _login_form);
        // Yielding the WWW suspends the coroutine until the request finishes, so the checks below
        // read a completed error or text.
        yield return _myPOST;

        // Error Connecting to the server
        if (_myPOST.error != null)
        {
            GUIObject.SendMessage("OnLoginFail", "Error Connecting To Server");
        }
        // Login failed
        else if(_myPOST.text.StartsWith("fail/"))
        {
            // A reply like fail/b splits into fail and b and gives the banned message; codes other
            // than up and b send no message, though HandlingLogin is still cleared at the end.
            string[] FailParts = _myPOST.text.Split( '/' );

            switch(FailParts[1])
            {
                case "up":
                {
                    GUIObject.SendMessage("OnLoginFail", "Incorrect Username or Password");
                    break;
                }
                case "b":
                {
                    GUIObject.SendMessage("OnLoginFail", "Login Error: Account is banned.");
                    break;
                }
            }
        }
        // Correct Username and Password
        else
        {
            // A successful reply is five slash-separated fields: for example 42/Jo%20E/0/0/1 gives
            // MemberID 42, Username Jo E after unescaping, IsDenizen true, no creator change and
            // IsTester true.
            string[] UserParts = _myPOST.text.Split( '/' );

            MemberID = UserParts[0];
            Username = WWW.UnEscapeURL(UserParts[1]);

            // IsDenizen is true for any value except 1, so both 0 and an empty field set it.
            IsDenizen = UserParts[2] != "1";

            // IsCreator is only ever set to true here, so a creator date of 0 keeps whatever value
            // the field already had.
            CreatorStateDate = UserParts[3];
            if(CreatorStateDate != "0")
                IsCreator = true;

            IsTester = UserParts[4] == "1";

            GUIObject.SendMessage("OnLoginComplete");
        }

        HandlingLogin = false;
    }
}

[Serializable]
public class SerializedUserInfo : ISerializable
{
    // Data Keys
    public string Username = string.Empty;
    public string Password = string.Empty;

    public SerializedUserInfo()
    {
        Username = string.Empty;
        Password = string.Empty;
    }

    public SerializedUserInfo(string user, string pass)
    {
        Username = user;
        Password = pass;
    }

    // serialization constructor
    public SerializedUserInfo(SerializationInfo info, StreamingContext ctxt)
    {
        // These keys must match the ones written in GetObjectData; GetValue throws when a key is
        // absent.
        Username = (string)info.GetValue("Username", typeof(string));
        Password = (string)info.GetValue("Password", typeof(string));
    }
    // serialization constructor end

    // custom serialization implementation
    public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
    {
        info.AddValue("Username", Username);
        info.AddValue("Password", Password);
    }
    // custom serialization end

    // custom equals
    public override bool Equals(System.Object obj)
    {
        // Both strings must match exactly; any other type, or null, gives false.
        if (obj is SerializedUserInfo)
        {
            SerializedUserInfo Cmp = (SerializedUserInfo)obj;
            if (Username == Cmp.Username && Password == Cmp.Password)
                return true;
        }
        return false;
    }
}
