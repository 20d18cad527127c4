using RoR2;

namespace AiqueOdio;

// Fase 1: apenas itens brancos. A partir da fase 2: também verdes, vermelhos, amarelos e comidas.
internal static class MonsterItemStageRules
{
    internal static bool Allows(ItemTier tier, int stage, bool ignoreStageRestrictions) =>
        ignoreStageRestrictions || tier == ItemTier.Tier1 ||
        stage >= 2 && (tier == ItemTier.Tier2 || tier == ItemTier.Tier3 || tier == ItemTier.Boss || tier == ItemTier.FoodTier);
}
