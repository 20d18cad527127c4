using System;
using System.Globalization;

namespace AiqueOdio;

// Monta no idioma de cada client as mensagens dos monstros, com o nome do item também traduzido.
// Devolve null para outros tokens ou parâmetros malformados, e o jogo usa o próprio texto.
internal static class MonsterChatText
{
    internal static string Format(string baseToken, string[] paramTokens, Func<string, string> getString)
    {
        if (baseToken != "AIQUEODIO_MONSTER_ITEM_RECEIVED" && baseToken != "AIQUEODIO_MONSTER_ITEMS_RECEIVED" &&
            baseToken != "AIQUEODIO_MONSTER_TONIC_RECEIVED")
        {
            return null;
        }
        if (paramTokens == null || paramTokens.Length < 3 || Array.IndexOf(paramTokens, null) >= 0)
        {
            return null;
        }
        return string.Format(CultureInfo.InvariantCulture, getString(baseToken), paramTokens[0], getString(paramTokens[1]), paramTokens[2]);
    }
}
