/*
 * Counts unmatched Enter calls per object, so Contains stays true until every Enter has its Exit;
 * null is ignored throughout.
 */
using System.Collections.Generic;

namespace AiqueOdio;

// Tracks inventories by how deeply nested their Enter/Exit calls are.
internal sealed class AcquisitionSuppression<T> where T : class
{
    private readonly Dictionary<T, int> depths = new();

    internal bool Contains(T inventory) => inventory != null && depths.ContainsKey(inventory);

    internal void Enter(T inventory)
    {
        if (inventory == null)
        {
            return;
        }

        // A missing key leaves depth at 0, so the first Enter stores 1.
        depths.TryGetValue(inventory, out var depth);
        depths[inventory] = depth + 1;
    }

    internal void Exit(T inventory)
    {
        if (inventory == null || !depths.TryGetValue(inventory, out var depth))
        {
            return;
        }

        // Removing the key rather than storing 0 makes Contains false once calls balance.
        if (depth <= 1)
        {
            depths.Remove(inventory);
        }
        else
        {
            depths[inventory] = depth - 1;
        }
    }

    internal void Clear()
    {
        depths.Clear();
    }
}
