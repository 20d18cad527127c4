using System;
using System.Collections.Generic;

namespace AiqueOdio;

// Soma as aquisições da equipe por raridade e tipo; cada N aquisições (N jogadores) valem 1 item e o resto fica guardado.
internal sealed class BlackAcquisitionLedger
{
    private readonly Dictionary<(int tier, bool temporary), int> pending = new();

    internal int Add(int tier, bool temporary, int count, int players)
    {
        int perItem = Math.Max(1, players);
        pending.TryGetValue((tier, temporary), out int total);
        total += Math.Max(0, count);
        pending[(tier, temporary)] = total % perItem;
        return total / perItem;
    }

    internal void Clear() => pending.Clear();
}
