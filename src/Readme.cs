/*
 * A ScriptableObject asset that holds readme content: style sheets, an icon, a title and sections
 * of text, each with link text and a URL.
 */
using UnityEngine;

public class Readme : ScriptableObject
{
    public UnityEngine.UIElements.StyleSheet commonStyle, darkStyle, lightStyle;
    public Texture2D icon;
    public string title;
    public Section[] sections;
    public bool loadedLayout;

    [System.Serializable]
    public class Section
    {
        public string heading, text, linkText, url;
    }
}
