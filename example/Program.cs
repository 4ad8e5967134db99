// The launcher's start: builds the scene as the engine's scene file would, then runs the engine
// stand-in's loop on the commands typed on standard input.
using System;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        GameObject _gui = new GameObject("GUI");
        MainInterface _main = _gui.AddComponent<MainInterface>();
        Settings _settings = _gui.AddComponent<Settings>();

        GameObject _classObjects = new GameObject("Class Objects");
        _classObjects.AddComponent<ConfigMgr>();
        _classObjects.AddComponent<Updater>();
        _classObjects.AddComponent<Advertiser>();

        // What the inspector sets: a centred login box and blank icons; the skin stays unset.
        _main.LoginBoxRect = new Rect(Screen.width / 2 - 150, Screen.height / 2 - 80, 300, 160);
        _main.SettingsIcon = Blank("SettingsIcon");
        _main.PauseIcon = Blank("PauseIcon");
        _main.ResumeIcon = Blank("ResumeIcon");
        _main.ListIcon = Blank("ListIcon");
        _settings.BlackBG = Blank("BlackBG");

        Engine.Run(Console.In);
    }

    private static Texture2D Blank(string name)
    {
        return new Texture2D(1, 1) { name = name };
    }
}
