// Stand-in for the game's Localization: turns "$token" words into their registered translation
// (the token without "$" when none is registered).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public partial class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    /// <summary>Registers the translation of a token (given with or without its "$").</summary>
    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
            return text;
        var result = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$')
            {
                result.Append(text[i++]);
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
                end++;
            string word = text.Substring(i + 1, end - i - 1);
            if (word.Length == 0)
                result.Append('$');
            else
                result.Append(m_translations.TryGetValue(word, out string translated) ? translated : word);
            i = Math.Max(end, i + 1);
        }
        return result.ToString();
    }

    /// <summary>Localizes the text, then fills "{0}", "{1}"... with the localized words.</summary>
    public string Localize(string text, params string[] words)
    {
        string localized = Localize(text);
        for (int i = 0; i < words.Length; i++)
            localized = localized.Replace("{" + i + "}", Localize(words[i]));
        return localized;
    }

    internal static void ResetInstance() => s_instance = null;
}
