using System;

/// <summary>
/// user-config.json の内容。読み書きされるだけで、参照されるメンバーはない
/// </summary>
[Serializable]
public class UserConfiguration
{
}
