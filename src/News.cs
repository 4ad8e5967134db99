/*
 * Fetches one app's news list from the launcher server and draws it as a scrollable IMGUI list
 * with a button per item. GetNews is a coroutine, so it needs a MonoBehaviour to run it. It posts
 * a request built from AppName, parses the reply into NewsItems, and flips IsLoading and IsLoaded.
 * Draw reads those flags on each OnGUI pass to choose between a loading label and the list.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class News
{
   /// <summary>
   /// Only GetNews fills this, and it appends without clearing, so calling it twice adds every item
   /// again.
   /// </summary>
   public List<NewsItem> NewsItems;
   public bool IsLoading;
   /// <summary>
   /// IsLoaded becomes true when the request ends, whether it succeeded or not, so after an error
   /// Draw shows an empty list.
   /// </summary>
   public bool IsLoaded;
    
    public string AppName = string.Empty;
    /// <summary>
    /// Kept between OnGUI passes because BeginScrollView returns the new scroll position.
    /// </summary>
    private Vector2 _scrollVec;

    public News( string app )
    {
        AppName = app;

       _scrollVec = Vector2.zero;

       NewsItems = new List<NewsItem>();
    }

    public IEnumerator GetNews()
    {
        IsLoading = true;

        WWWForm form = new WWWForm();
        // For example, AppName "client" sends action "client_news".
        form.AddField("action", AppName + "_news");

        WWW www = new WWW(G_Data.LauncherURL, form);
        yield return www;

        if (www.error == null)
        {
            // An empty answer or a trailing '/' yields no item.
            string[] TextParts = www.text.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string nPart in TextParts)
            {
                // Each item's fields are split on '|': id, title, brief, date, then an optional
                // link title and link URL. The first four must be present and the id must parse as
                // an int, or the index or int.Parse throws. For example, "3|A|B|C" gives ID 3 with
                // empty link fields.
                string[] ItemInfo = nPart.Split('|');
                NewsItem nItem = new NewsItem();
                nItem.ID = int.Parse(ItemInfo[0]);
                // Text fields are URL-decoded, so escaped '/' and '|' inside them survive the
                // splits above.
                nItem.Title = WWW.UnEscapeURL(ItemInfo[1]);
                nItem.Brief = WWW.UnEscapeURL(ItemInfo[2]);
                nItem.Date = WWW.UnEscapeURL(ItemInfo[3]);

                // A missing link field keeps NewsItem's string.Empty default, which Draw compares
                // against.
                if (ItemInfo.Length > 4)
                    nItem.LinkTitle = WWW.UnEscapeURL(ItemInfo[4]);

                if (ItemInfo.Length > 5)
                    nItem.LinkURL = WWW.UnEscapeURL(ItemInfo[5]);

                NewsItems.Add(nItem);
            }

        }
        else
        {
            Debug.LogError("Error Getting News");
        }

        IsLoading = false;
        IsLoaded = true;

    }

    public void Draw(params GUILayoutOption[] options)
    {
        // Before GetNews starts, both flags are false, so this branch falls to the empty list
        // rather than the loading label.
        if (!IsLoaded && IsLoading)
        {
            GUILayout.Label("Loading News");
        }
        else
        {
            _scrollVec = GUILayout.BeginScrollView(_scrollVec, options);
            foreach (NewsItem n in NewsItems)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(n.Title, GUI.skin.GetStyle("news_title"));
                GUILayout.Label(n.Date, GUI.skin.GetStyle("news_date"));
                GUILayout.EndHorizontal();
                GUILayout.Label(n.Brief, GUI.skin.GetStyle("news_brief"));

                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                // A nonzero ID opens the server's news page; ID 7, for example, opens ServerURL +
                // "index.php?page=news&id=7". An item with ID 0 gets its own link button instead,
                // and only if both link fields are non-empty.
                if (n.ID != 0)
                {
                    if (GUILayout.Button("More", GUILayout.Width(60)))
                    {
                        Application.OpenURL(G_Data.ServerURL +"index.php?page=news&id="+ n.ID);
                    }
                }
                else if (n.LinkTitle != string.Empty && n.LinkURL != string.Empty)
                {
                    if (GUILayout.Button(n.LinkTitle))
                    {
                        Application.OpenURL(n.LinkURL);
                    }
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Space(15);
            }
            GUILayout.EndScrollView();
        }

    }
}

public class NewsItem
{
    public int ID;
    public string Title;
    public string Date;
    public string Brief; 
    public string LinkTitle = string.Empty; 
    public string LinkURL = string.Empty; 
}
