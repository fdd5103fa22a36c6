using System;

/// <summary>
/// 言語の切り替えと、その通知を行う静的クラス
/// </summary>
public static class LanguageManager
{
    /// <summary>
    /// 言語が変更されたときに発生するイベント
    /// </summary>
    public static event Action OnLanguageChanged;

    /// <summary>
    /// 言語を変更し、登録先に通知する
    /// </summary>
    public static void ChangeLanguage(Language language)
    {
        GameSettings.CurrentLanguage = language;
        OnLanguageChanged?.Invoke();
    }
}
