using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Runevault
{
    /// <summary>
    /// One module tier: its material and cost, the boss and key that unlock
    /// it, and the rows it adds to a heart.
    /// </summary>
    internal sealed class Tier
    {
        public readonly string Name, Material, Boss, Key;
        public readonly int Cost, Rows;
        public Tier(string name, string material, int cost,
                    string boss, string key, int rows)
        {
            Name = name; Material = material; Cost = cost;
            Boss = boss; Key = key; Rows = rows;
        }
    }

    internal static class Rules
    {
        public const int Width = 8, BaseRows = 2, MaxRows = 64, MaxSlots = 512;
        public const float LinkRadius = 3f, CollarRadius = 1.75f;

        /// <summary>
        /// A tier's index is the tier stored on parts. Material names a vanilla prefab and forms
        /// the module and seal ids; for example, tier 4 gives rv_module_blackmetal.
        /// </summary>
        public static readonly Tier[] Tiers =
        {
            new Tier("Wood", "Wood", 10, "", "", 1),
            new Tier("Bronze", "Bronze", 4, "Eikthyr", "defeated_eikthyr", 2),
            new Tier("Iron", "Iron", 6, "The Elder", "defeated_gdking", 3),
            new Tier("Silver", "Silver", 6, "Bonemass", "defeated_bonemass", 4),
            new Tier("Black metal", "BlackMetal", 8, "Moder", "defeated_dragon", 5),
            new Tier("Refined eitr", "Eitr", 8, "Yagluth", "defeated_goblinking", 6),
            new Tier("Flametal", "FlametalNew", 8, "The Queen", "defeated_queen", 7),
            new Tier("Bloodgold", "Gold", 8, "Fader", "defeated_fader", 8)
        };

        public static string ModuleId(int tier) =>
            "rv_module_" + Tiers[tier].Material.ToLowerInvariant();
        public static string OldSealId(int tier) =>
            "rv_seal_" + Tiers[tier].Material.ToLowerInvariant();
    }

    /// <summary>The kind of a vault part, as VaultPart.kind stores it.</summary>
    internal enum Part
    {
        Heart,
        Module,
        Collar
    }

    internal sealed class Node
    {
        public long User;
        public uint Id;
        public float X, Y, Z;
        public Part Part;
        public int Tier;
        public Node Heart;
        public int Count, Rows, Hops;

        public float Distance2(Node b)
        {
            float dx = X - b.X, dy = Y - b.Y, dz = Z - b.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>Orders nodes by owner, then by id.</summary>
        public static int Compare(Node a, Node b)
        {
            int byUser = a.User.CompareTo(b.User);
            return byUser == 0 ? a.Id.CompareTo(b.Id) : byUser;
        }
    }

    internal static class Network
    {
        public static void Resolve(List<Node> nodes)
        {
            // Sorting by owner, then id, makes the result independent of input order. Hearts enter
            // the queue in that order, so when two hearts reach a module in the same number of
            // hops, the lower-ordered heart claims it.
            nodes.Sort(Node.Compare);
            var queue = new Queue<Node>();
            var modules = new List<Node>();
            foreach (Node n in nodes)
            {
                n.Heart = null;
                n.Count = 0;
                n.Hops = 0;
                n.Rows = Rules.BaseRows;
                if (n.Part == Part.Module) modules.Add(n);
                if (n.Part == Part.Heart)
                {
                    n.Heart = n;
                    queue.Enqueue(n);
                }
            }
            // Breadth-first search runs from all hearts at once. Each module is claimed once, and
            // Hops is its link count from that heart. Only modules are candidates, so hearts never
            // chain, and exactly 3 m still links.
            while (queue.Count > 0)
            {
                Node a = queue.Dequeue();
                foreach (Node b in modules)
                {
                    if (b.Heart != null ||
                        a.Distance2(b) > Rules.LinkRadius * Rules.LinkRadius) continue;
                    b.Heart = a.Heart;
                    b.Hops = a.Hops + 1;
                    queue.Enqueue(b);
                }
            }
            // Unreached modules add nothing. Example: a heart with Iron (3) and Bloodgold (8)
            // modules has 2 + 3 + 8 = 13 rows, which is 104 slots. Rows are capped at MaxRows, and
            // 64 × 8 = MaxSlots.
            foreach (Node m in modules)
            {
                if (m.Heart == null) continue;
                ++m.Heart.Count;
                m.Heart.Rows = System.Math.Min(Rules.MaxRows,
                    m.Heart.Rows + Rules.Tiers[m.Tier].Rows);
            }
        }

        /// <summary>
        /// A preview can be exactly 1.75 m from several modules. Disconnected
        /// modules matter too: they still occupy tiers, whose identity is part
        /// of a collar's appearance and recoverable tier seal.
        /// </summary>
        internal static Node SealTarget(List<Node> parts, Node preview)
        {
            Node best = null;
            float limit = Rules.CollarRadius * Rules.CollarRadius, bestDistance = limit;
            foreach (Node n in parts)
            {
                if (n.Part != Part.Module) continue;
                float distance = preview.Distance2(n);
                // The search starts at the radius, so exactly 1.75 m qualifies. Equal distances go
                // to the lower-ordered module regardless of list order.
                if (distance > bestDistance ||
                    (distance == bestDistance && best != null && Node.Compare(n, best) >= 0))
                    continue;
                bestDistance = distance;
                best = n;
            }
            return best;
        }

        /// <summary>
        /// Picks the linked part within link radius that is fewest hops from
        /// its heart; ties go to the lower-ordered heart.
        /// </summary>
        internal static Node ModuleTarget(List<Node> parts, Node preview)
        {
            Node best = null;
            foreach (Node n in parts)
            {
                // Hearts count as linked with 0 hops, so a heart within reach wins. For equal hops
                // under one heart, the earlier part in the list is kept.
                if (n.Heart == null ||
                    preview.Distance2(n) > Rules.LinkRadius * Rules.LinkRadius) continue;
                if (best == null || n.Hops < best.Hops ||
                    (n.Hops == best.Hops && Node.Compare(n.Heart, best.Heart) < 0))
                    best = n;
            }
            return best;
        }
    }

    /// <summary>
    /// The server's row count for a heart, from the world's ZDOs rather than from loaded objects,
    /// so a module whose object is unloaded still counts while its ZDO exists.
    /// </summary>
    internal static class WorldVaults
    {
        public static int Rows(ZDO heart)
        {
            var nodes = new List<Node>();
            Collect(Content.HeartId, Part.Heart, 0, nodes);
            for (int i = 0; i < Rules.Tiers.Length; i++) Collect(Rules.ModuleId(i), Part.Module, i, nodes);
            Network.Resolve(nodes);
            foreach (Node n in nodes)
                if (n.Part == Part.Heart && n.User == heart.m_uid.UserID && n.Id == heart.m_uid.ID) return n.Rows;
            return Rules.BaseRows;
        }

        private static void Collect(string prefab, Part part, int tier, List<Node> nodes)
        {
            // The iterative search is run to its end, since the answer is needed now.
            var zdos = new List<ZDO>();
            int index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, zdos, ref index)) { }
            foreach (ZDO zdo in zdos)
            {
                var p = zdo.GetPosition();
                nodes.Add(new Node
                {
                    User = zdo.m_uid.UserID, Id = zdo.m_uid.ID, X = p.x, Y = p.y, Z = p.z, Part = part, Tier = tier
                });
            }
        }
    }
}
