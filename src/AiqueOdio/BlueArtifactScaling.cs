namespace AiqueOdio;

// Esmalte Azul: +100 pontos percentuais sobre o escalonamento (o Tempestade vale 2).
internal static class BlueArtifactScaling
{
    internal const float Bonus = 2f;

    internal static float Apply(float value, bool enabled) => enabled ? value + Bonus : value;
}
