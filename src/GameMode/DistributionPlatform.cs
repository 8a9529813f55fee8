/*
 * Decides whether a file path belongs to a named distribution platform by matching it, ignoring
 * case, against a set of path fragments, with a second fragment set that vetoes a match; each
 * positive match is logged through the game-mode monitor's logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Engine.Win.GameMode
{
    class DistributionPlatform
    {
        public string Name { get; }

        public HashSet<string> Paths { get; }
        public HashSet<string> Excluded { get; }

        public DistributionPlatform(string name, params string[] paths) : this(name, paths, null)
        {
        }

        public DistributionPlatform(string name, string[] paths, string[] excluded)
        {
            Name = name;
            // Fragments are deduplicated and lowercased; matching later ignores case, so the
            // lowercasing only lets case variants share one set entry.
            Paths = paths.Distinct().Select(p => p.ToLowerInvariant()).ToHashSet();
            if (excluded == null)
            {
                Excluded = new HashSet<string>();
            }
            else
            {
                Excluded = excluded.Distinct().Select(p => p.ToLowerInvariant()).ToHashSet();
            }
        }

        public bool IsManagedPath(string path)
        {
            if (Paths?.Any(p => path.Contains(p, StringComparison.OrdinalIgnoreCase)) == true)
            {
                // A path that contains both a platform fragment and an excluded fragment returns
                // false; the exclusion always wins.
                if (Excluded?.Any(p => path.Contains(p, StringComparison.OrdinalIgnoreCase)) == true)
                {
                    GameModePathsMonitor.Instance.Logger.Info($"{Name} path is present in excluded list {path}, add it to additional paths to run optimised scan" );
                    return false;
                }
                else
                {
                    GameModePathsMonitor.Instance.Logger.Info($"{Name} path is present in Additional list {path}, it will be scanned with optimised (APC min) settings");
                    return true;
                }
            }
            return false;
        }
    }
}
