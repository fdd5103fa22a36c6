namespace GameLogic
{
    /// <summary>
    /// アクションの対象。設定しないアクションは既定値の Default となり、個別の対象を取る
    /// </summary>
    public enum TargetType
    {
        Default,
        Single,
        AllEnemies,
        AllAllies,
        AllCharacters
    }

    /// <summary>
    /// キャラクターが行動しなかった理由
    /// </summary>
    public enum NoActionReason
    {
        None,
        InvalidAction,
        InsufficientMp,
        DeadTarget,
        NoInstructions
    }

    /// <summary>
    /// 戦闘の段階
    /// </summary>
    public enum BattlePhase
    {
        None,
        PreBattle,
        DuringBattle,
        PostBattle
    }

    /// <summary>
    /// ステータス効果の種類
    /// </summary>
    public enum StatusEffectType
    {
        Buff,
        Debuff
    }
}
