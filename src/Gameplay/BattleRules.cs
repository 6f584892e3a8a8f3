namespace HotUpdate.Gameplay
{
    /// <summary>The rules sets that <c>PrototypeConfig.battleRules</c> names.</summary>
    public static class BattleRules
    {
        /// <summary>Per-stage lanes: each stage opens <c>lanes</c> lanes.</summary>
        public const int TowerDefense = 2;
    }
}
