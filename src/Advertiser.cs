/*
 * Fetches the advert list from G_Data.LauncherURL, turns it into AdInfo entries and cycles through
 * them. An iTween value tween waits eight seconds, then fades the current advert's opacity from 1
 * to 0 over one second. When the fade ends, the next advert becomes current and the same tween
 * starts again. Draw, called from GUI code, draws the next advert under the fading current one and
 * starts the next image's download when needed. Clicking the current advert opens its link.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Advertiser : MonoBehaviour
{
	private List<AdInfo> Adverts;
	public int CurrentAdvertIndex = 0;
	private Color ImageColorOpacity;

	void Start()
	{
		Adverts = new List<AdInfo>();
		ImageColorOpacity = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		StartCoroutine(Load());
	}

	public IEnumerator Load()
	{
		WWWForm form = new WWWForm();

		// Populate the form, with the messaging data. 
		form.AddField("action", "get_ads");

		// Submit the form. 
		WWW www = new WWW(G_Data.LauncherURL, form);

		yield return www;

		if (www.error == null)
		{
			// Entries are split on '/' and each entry on '|' into escaped link and image file, so
			// 'a%20b|x.png/c|y.png' gives two adverts.
			string[] TextParts = www.text.Split('/');
			foreach (string TextPart in TextParts)
			{
				string[] adInfo = TextPart.Split('|');
				// An empty answer or a trailing '/' gives a part with no link and image.
				if (adInfo.Length < 2)
					continue;
				Adverts.Add(new AdInfo(WWW.UnEscapeURL(adInfo[0]), adInfo[1]));
			}
		}
		else
		{
			Debug.LogError("ERROR LOADING ADVERTS :: " + www.error);
		}

		if (Adverts.Count > 0)
			StartCoroutine(Adverts[0].Load());

		iTween.ValueTo(gameObject, iTween.Hash("from", 1.0f, "to", 0.0f, "time", 1.0f, "delay", 8.0f, "onupdate", "OnImageFade", "oncomplete", "OnImageFadeComplete"));
	}

	void OnImageFade(float val)
	{
		ImageColorOpacity.a = val;
	}

	void OnImageFadeComplete()
	{
		CurrentAdvertIndex++;
		if (CurrentAdvertIndex == Adverts.Count)
			CurrentAdvertIndex = 0;

		ImageColorOpacity.a = 1.0f;

		iTween.ValueTo(gameObject, iTween.Hash("from", 1.0f, "to", 0.0f, "time", 1.0f, "delay", 8.0f, "onupdate", "OnImageFade", "oncomplete", "OnImageFadeComplete"));
	}

	public void Draw(int width, int height)
	{
		if (Adverts == null || Adverts.Count == 0)
			return;

		Rect r = GUILayoutUtility.GetRect(width, height);

		// Wraps to 0 after the last entry, so with a single advert the next and current adverts
		// are the same.
		int nextAdvertIndex = CurrentAdvertIndex + 1;
		if (nextAdvertIndex == Adverts.Count)
			nextAdvertIndex = 0;

		if (!Adverts[nextAdvertIndex].IsLoaded && !Adverts[nextAdvertIndex].IsLoading)
			StartCoroutine(Adverts[nextAdvertIndex].Load());

		if (Adverts[nextAdvertIndex].Image != null)
			GUI.DrawTexture(r, Adverts[nextAdvertIndex].Image);

		// Only the current advert gets the fading alpha, so it dissolves into the next one drawn
		// beneath it.
		GUI.color = ImageColorOpacity;
		if (Adverts[CurrentAdvertIndex].Image != null)
		{
			GUI.DrawTexture(r, Adverts[CurrentAdvertIndex].Image);

			if (Adverts[CurrentAdvertIndex].UrlLink != string.Empty && GUI.Button(r, string.Empty, GUI.skin.GetStyle("ad_button")))
			{
				Application.OpenURL(Adverts[CurrentAdvertIndex].UrlLink);															
			}
		}
		GUI.color = Color.white;
	}
}
