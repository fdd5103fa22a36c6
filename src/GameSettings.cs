/*
 * Holds the game-wide language choice, kept in PlayerPrefs. The value is loaded lazily on first
 * read and saved on every assignment. GetText picks between the Japanese and English strings by
 * that setting; any language other than Japanese gets the English one.
 */
using UnityEngine;

/// <summary>
/// ゲーム全体の言語設定を管理する静的クラス
/// </summary>
public static class GameSettings
{
    private const string LANGUAGE_KEY = "selected_language";
    
    private static Language _currentLanguage;
    private static bool _initialized = false;
    
    public static Language CurrentLanguage
    {
        get
        {
            // Assigning before any read leaves _initialized false, so the next read reloads from
            // PlayerPrefs. That still returns the assigned value because the setter saved it
            // first.
            if (!_initialized)
            {
                LoadLanguageFromPrefs();
                _initialized = true;
            }
            return _currentLanguage;
        }
        set
        {
            _currentLanguage = value;
            SaveLanguageToPrefs();
        }
    }
    
    private static void LoadLanguageFromPrefs()
    {
        // デフォルトは日本語
        _currentLanguage = (Language)PlayerPrefs.GetInt(LANGUAGE_KEY, (int)Language.Japanese);
    }
    
    private static void SaveLanguageToPrefs()
    {
        PlayerPrefs.SetInt(LANGUAGE_KEY, (int)_currentLanguage);
        PlayerPrefs.Save();
    }
    
    /// <summary>
    /// 現在の言語に応じたテキストを返す
    /// </summary>
    public static string GetText(string japaneseText, string englishText)
    {
        return CurrentLanguage == Language.Japanese ? japaneseText : englishText;
    }
}
