// Stand-in for the game (Valheim): plain. Localization, the game's text table: Localize returns the translation of a
// "$token" when the table has one, else the text as it is.
using System.Collections.Generic;

public class Localization
{
    private static Localization m_instance;

    private Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private LRUCache<string> m_cache = new LRUCache<string>(256);
    private string m_language = "English";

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
