/*
 * Shows one of two serialized strings, Japanese or English, on the TMP_Text of the same object,
 * chosen by GameSettings.GetText. Start does this once; UpdateText can be called again after a
 * language change.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// 同じオブジェクトのテキストを現在の言語で表示するコンポーネント
/// </summary>
public class TMPLocalizer : MonoBehaviour
{
    [SerializeField] private string japaneseText;
    [SerializeField] private string englishText;

    private void Start()
    {
        UpdateText();
    }

    /// <summary>
    /// 現在の言語のテキストを表示する
    /// </summary>
    public void UpdateText()
    {
        var label = GetComponent<TMP_Text>();
        if (label != null)
        {
            label.text = GameSettings.GetText(japaneseText, englishText);
        }
    }
}
