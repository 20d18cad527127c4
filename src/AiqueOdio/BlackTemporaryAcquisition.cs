using System;

namespace AiqueOdio;

// Quantos itens temporários inteiros o inventário realmente ganhou: nunca mais que o pedido, nunca abaixo de 0.
internal static class BlackTemporaryAcquisition
{
    private const float Tolerance = 0.001f;

    internal static int Count(float amount, float received) =>
        Math.Max(0, Math.Min((int)Math.Floor(amount + Tolerance), (int)Math.Floor(received + Tolerance)));
}
