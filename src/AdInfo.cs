/*
 * Keeps one advert's click link and image file name, and downloads the image from
 * G_Data.AdvertFolder as a texture in a coroutine, flagging loading and loaded.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class AdInfo
{
	public string UrlLink;
	public string ImageFile;
	public Texture2D Image;
	public bool IsLoading = false;
	public bool IsLoaded = false;

	public AdInfo(string url, string imagefile)
	{
		UrlLink = url;
		ImageFile = imagefile;
		Image = null;
	}

	public string ImageURL
	{
		get { return G_Data.AdvertFolder + ImageFile; }
	}

	public IEnumerator Load()
	{
		IsLoading = true;
		WWW www = new WWW(ImageURL);
		yield return www;

		if (www.error == null)
		{
			Image = www.texture;
		}
		else
		{
			Debug.Log("Error Loading Ad Image :: " + www.error);
		}

		IsLoading = false;
		// Set even when loading fails, so a failed image is not requested again.
		IsLoaded = true;
	}
}
