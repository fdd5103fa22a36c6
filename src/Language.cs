/// <summary>
/// 表示言語。PlayerPrefsには整数で保存されるため、既定値の日本語を0とする
/// </summary>
public enum Language
{
    Japanese = 0,
    English = 1
}
