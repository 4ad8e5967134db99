using UnityEngine;

/// <summary>
/// IMGUI controls the launcher draws in several places. Call from OnGUI.
/// </summary>
public static class GUIControls
{
    public static string PasswordField(string password, string mask, GUIStyle style)
    {
        // A null style leaves the skin's own text field style.
        if (style == null)
            return GUILayout.PasswordField(password, mask[0]);
        return GUILayout.PasswordField(password, mask[0], style);
    }

    public static void DropShadowLabel(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
    {
        DropShadowLabel(GUILayoutUtility.GetRect(content, style, options), content, style);
    }

    // A dark copy a pixel below keeps the text readable on any background.
    public static void DropShadowLabel(Rect rect, GUIContent content, GUIStyle style)
    {
        Color _color = GUI.color;
        GUI.color = new Color(0, 0, 0, _color.a);
        GUI.Label(new Rect(rect.x, rect.y + 1, rect.width, rect.height), content, style);
        GUI.color = _color;
        GUI.Label(rect, content, style);
    }

    public static void ProgressBar(Rect rect, float fraction, string text)
    {
        GUI.Box(rect, string.Empty);
        GUI.Box(new Rect(rect.x, rect.y, rect.width * fraction, rect.height), string.Empty);
        GUI.Label(rect, text);
    }

    // Shows the hovered control's tooltip beside the mouse.
    public static void FloatTip()
    {
        if (string.IsNullOrEmpty(GUI.tooltip))
            return;

        Vector2 _mouse = Event.current.mousePosition;
        GUI.Box(new Rect(_mouse.x + 12, _mouse.y + 12, 160, 22), GUI.tooltip);
    }
}
