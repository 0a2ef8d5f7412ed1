// Stand-in for the game (Valheim): plain. Localization, the game's text table: SetupLanguage loads the language's texts
// (the game's language files, which the host gives); Localize returns the translation of a "$token" when the table has
// one, else the text as it is.
using System.Collections.Generic;

public class Localization
{
    private static Localization m_instance;

    private Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private LRUCache<string> m_cache = new LRUCache<string>(256);
    private string m_language = "English";

    /// <summary>The game's texts of each language, by key, as its language files hold them.</summary>
    public Dictionary<string, Dictionary<string, string>> m_languageTexts = new Dictionary<string, Dictionary<string, string>>();

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
            }
            return m_instance;
        }
    }

    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        if (m_languageTexts.TryGetValue(language, out Dictionary<string, string> texts))
        {
            foreach (KeyValuePair<string, string> text in texts)
            {
                m_translations[text.Key] = text.Value;
            }
        }
        m_cache.EvictAll();
        return true;
    }

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        string key = text.StartsWith("$") ? text.Substring(1) : text;
        return m_translations.TryGetValue(key, out string translated) ? translated : text;
    }

    public string GetBoundKeyString(string bind, bool emptyStringOnMissing = false)
    {
        return ZInput.GetBoundKeyString(bind, emptyStringOnMissing);
    }
}
