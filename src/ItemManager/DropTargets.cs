/*
 * Collects item drop entries, each pairing a creature with a chance, an amount range and a
 * level-multiplier flag.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace ItemManager
{
    [PublicAPI]
    public class DropTargets
    {
        public void Add(string creatureName, float chance, int min = 1, int? max = null, bool levelMultiplier = true)
        {
            // A null max falls back to min, so Add("Boar", 0.5f) gives a fixed drop of one.
            Drops.Add(new DropTarget
                { creature = creatureName, chance = chance, min = min, max = max ?? min, levelMultiplier = levelMultiplier });
        }

        public readonly List<DropTarget> Drops = new List<DropTarget>();
    }
}
