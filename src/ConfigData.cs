using UnityEngine;
using System.Runtime.Serialization;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;


/// <summary>
/// ConfigMgr writes this with BinaryFormatter; the key names in GetObjectData and the
/// deserialization constructor must match.
/// </summary>
[Serializable]
public class ConfigData : ISerializable
{
	// Properties
	public bool RememberMe;
    public string ClientVersionDate;
    public string ClientTBVersionDate;
    public string EditorVersionDate;
    public string EditorTBVersionDate;
    public List<SerializedUserInfo> SavedUsers;
	public SerializedUserInfo LastSavedLogin;


	// Serialization Methods.

	// Default Constructor.
	public ConfigData()
	{
		// Reset back to defaults.
		SavedUsers = new List<SerializedUserInfo>();
		LastSavedLogin = new SerializedUserInfo();
		RememberMe = false;
        // "0" marks a version date not yet recorded; the deserialization constructor falls back to
        // the same value.
        ClientVersionDate = "0";
        ClientTBVersionDate = "0";
        EditorVersionDate = "0";
        EditorTBVersionDate = "0";
	}

	// Deserialization Constructor.
	public ConfigData(SerializationInfo info, StreamingContext ctxt)
	{
		// Reset Properties to their Saved Values.
		SavedUsers = (List<SerializedUserInfo>)info.GetValue("SavedUsers", typeof(List<SerializedUserInfo>));      
        LastSavedLogin = (SerializedUserInfo)info.GetValue("LastSavedLogin", typeof(SerializedUserInfo));
		// These three keys have no fallback, so a file lacking any of them throws, and
		// ConfigMgr.Load then keeps the defaults.
		RememberMe = (bool)info.GetValue("RememberMe", typeof(bool));

        // newer versions of the config file include an updatable ClientVersionDate.
        // if this fails it is an older version so default it to 0.
        // the first time the version is updated will write a new config file.
        try
        {
            // GetValue throws when the key is absent, which is what the catch relies on.
            ClientVersionDate = (string)info.GetValue("ClientVersionDate", typeof(string));
        }
        catch
        {
            ClientVersionDate = "0";
        }

        // do the same thing as above for the test build version date value.
        try
        {
            ClientTBVersionDate = (string)info.GetValue("ClientTBVersionDate", typeof(string));
        }
        catch
        {
            ClientTBVersionDate = "0";
        }

        // The editor dates use the same fallback to "0".
        try
        {
            EditorVersionDate = (string)info.GetValue("EditorVersionDate", typeof(string));
        }
        catch
        {
            EditorVersionDate = "0";
        }

        // do the same thing as above for the test build version date value.
        try
        {
            EditorTBVersionDate = (string)info.GetValue("EditorTBVersionDate", typeof(string));
        }
        catch
        {
            EditorTBVersionDate = "0";
        }
	}

	// Serialization Method.	
	public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
	{
		// Populate Properties to their Saved Values on Serialization.    
		info.AddValue("SavedUsers", SavedUsers);
		info.AddValue("LastSavedLogin", LastSavedLogin);
		info.AddValue("RememberMe", RememberMe);
        info.AddValue("ClientVersionDate", ClientVersionDate);
        info.AddValue("ClientTBVersionDate", ClientTBVersionDate);
        info.AddValue("EditorVersionDate", EditorVersionDate);
        info.AddValue("EditorTBVersionDate", EditorTBVersionDate);
	}

	// Accessors
	public string Username
	{
		// Read from LastSavedLogin, which SaveLoginInfo replaces with a new SerializedUserInfo
		// when remember is off.
		get
		{
			return LastSavedLogin.Username;
		}
	}

	public string Password
	{
		get
		{
			return LastSavedLogin.Password;
		}
	}

	public void RemoveSavedUser(SerializedUserInfo info)
	{
		// Saves only when the list actually changed.
		if (SavedUsers.Contains(info))
		{
			SavedUsers.Remove(info);
			ConfigMgr.Instance.Save();
		}
	}

	// Save Login Method.
	public void SaveLoginInfo(string username, string password, bool remember)
	{
		RememberMe = remember;

		if (!RememberMe)
		{
			// Forgetting clears only the last login; the user and password stay in SavedUsers.
			LastSavedLogin = new SerializedUserInfo();
			ConfigMgr.Instance.Save();
			return;
		}
		else
		{
			bool IsNewUser = true;

			// Loop through and find user if exists, then update password and push to top (i.e. "last login").					
			foreach (SerializedUserInfo info in SavedUsers)
			{
				// Usernames match case-insensitively; the stored name keeps its first casing, and
				// only the password is replaced.
				if (info.Username.ToLower() == username.ToLower())
				{
					info.Password = password;
					// LastSavedLogin then refers to the same object held in SavedUsers, so both
					// are saved alike.
					LastSavedLogin = info;
					IsNewUser = false;
					break;
				}
			}

			// Save New User.
			if (IsNewUser)
			{
				LastSavedLogin = new SerializedUserInfo(username, password);
				SavedUsers.Add(LastSavedLogin);
			}
		}

		// Save Configuration.
		ConfigMgr.Instance.Save();
	}
}
