using UnityEngine;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;

/// <summary>
/// Holds the single ConfigData for the program, read from cfg.bin in the current directory on
/// Start.
/// </summary>
public class ConfigMgr : MonoBehaviour
{
	// Properties
	private ConfigData _config;
	private string _filePath;
	private string _fileName;
	public bool IsLoaded = false;

	// DES Keys
	private byte[] key = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
	private byte[] iv = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
	private DESCryptoServiceProvider des = new DESCryptoServiceProvider();

	// Singleton Access
	private static ConfigMgr s_instance = null;

	public static ConfigMgr Instance
	{
		get
		{
			if (s_instance == null)
				s_instance = GameObject.Find("Class Objects").GetComponent("ConfigMgr") as ConfigMgr;
			return s_instance;
		}
	}

	public void Start()
	{
		// Defaults come first, so a missing or unreadable file still leaves a usable config.
		_config = new ConfigData();
		_fileName = "cfg.bin";

		// Dynamic Load Of File Path. 
		// Depending on how the object is loaded it will return different paths
		// so this is the most accurate.
		_filePath = Path.Combine(Environment.CurrentDirectory, _fileName);

		// Load Configuration File.
		Load();
		// IsLoaded is set whether or not a file was read.
		IsLoaded = true;
	}

	// Serializable Object Properties Accessor.
	public ConfigData Config
	{
		get { return _config; }
	}

	public void Save()
	{
		Debug.Log("[ConfigMgr] Saving cfg.bin to: " + _filePath);

		// Serialize Object using Binary Formatter.
		FileStream file = File.Open(_filePath, FileMode.Create);
		BinaryFormatter bf = new BinaryFormatter();
		// Save and Load use the same binder.
		bf.Binder = new VersionDeserializationBinder();
		bf.Serialize(file, _config);
		file.Close();
		file.Dispose();
	}

	public void Load()
	{
		if (File.Exists(_filePath))
		{
			// De-Serialize Object using Binary Formatter.
			FileStream file = File.Open(_filePath, FileMode.Open);
			BinaryFormatter bf = new BinaryFormatter();
			bf.Binder = new VersionDeserializationBinder();
			try
			{
				_config = (ConfigData)bf.Deserialize(file);
			}
			catch (Exception error)
			{
				// An unreadable file keeps the defaults, as if there were none; the next save replaces it.
				Debug.LogError("[ConfigMgr] Config File Not Readable :: " + error.Message);
			}
			// The stream is closed on both paths, since the catch does not rethrow.
			file.Close();
			file.Dispose();

            Debug.Log("[ConfigMgr] Config File Loaded. Installed Client Version Date: " + _config.ClientVersionDate);
		}
		else
        { 
            Debug.Log("[ConfigMgr] Config File Not Loaded. This is either the first time the launcher has run or is a problem locating the cfg.bin file at: " + _filePath);
        }
	}
}
