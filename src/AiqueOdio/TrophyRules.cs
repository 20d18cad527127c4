using System;

namespace AiqueOdio;

// Medalhas por personagem: 3 Esmaltes = bronze (1), 4 = prata (2), 5 = ouro (3); 2 ou menos, nenhuma.
internal static class TrophyRules
{
    internal const int CurrentVersion = 3;

    internal static int Medal(int mask)
    {
        int polishes = 0;
        for (int bits = mask & 31; bits != 0; bits &= bits - 1)
        {
            polishes++;
        }
        return Math.Max(0, polishes - 2);
    }

    // Só substitui por medalha melhor, ou pela mesma medalha (não nula) numa fase maior.
    internal static bool Improves(int oldMedal, int oldStage, int medal, int stage) =>
        medal > oldMedal || medal == oldMedal && medal != 0 && stage > oldStage;

    // Arquivos das versões 1 e 2 contavam medalhas com menos Esmaltes: a medalha antiga cai (3 - versão).
    internal static int MigrateMedal(int medal, int version) =>
        version >= CurrentVersion ? medal : Math.Max(0, medal - (CurrentVersion - version));
}
