/*
 * Builds Runevault's pieces from vanilla prefabs and hooks them into the game, plus several
 * client-side helpers. Content creates the hammer, heart, module and seal templates once, under an
 * inactive root. The ZNetScene.Awake and ObjectDB.UpdateRegisters prefixes then add these
 * templates to each scene and item database. BuildingFromHearts is installed only when the
 * companion assembly exposes the expected members; it postfixes that assembly's container search
 * so containers of loaded vault parts join its building-material list. HeartNames stores a
 * filtered heart label in the heart's ZDO, RenamePencil draws a UI pencil glyph, and
 * LinkHighlights shows pulsing rings over the heart and module a placed module would link to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Runevault
{
    /// <summary>
    /// PassiveTree makes building materials visible from nearby placed
    /// containers. It does not know about unrelated modded containers, so
    /// Runevault adds its own container type to the same list.
    /// </summary>
    internal static class BuildingFromHearts
    {
        /// <summary>
        /// Delegates bound in Install to the companion's Building, HandReach and Refused methods;
        /// IncludeNearbyHearts calls them, so they must be set before the patch is applied.
        /// </summary>
        private static Func<Player, bool> building;
        private static Func<bool, float> handReach;
        private static Func<Container, long, string> refused;
        /// <summary>
        /// The companion's static chests field; the postfix compares the returned list to its
        /// current value by reference, so only that list is extended.
        /// </summary>
        private static FieldInfo craftingChests;

        /// <summary>
        /// Returns false, patching nothing, when either type or any of the five members is not
        /// found with these exact names and signatures; it returns true only after the postfix is
        /// in place.
        /// </summary>
        internal static bool Install(Harmony harmony, Assembly companion)
        {
            Type conveniences = companion.GetType("PassiveTree.Conveniences");
            Type radius = companion.GetType("PassiveTree.ChestRadius");
            if (conveniences == null || radius == null) return false;

            MethodInfo around = AccessTools.Method(conveniences, "Around", new[]
            {
                typeof(Vector3), typeof(float), typeof(List<Container>)
            });
            MethodInfo deny = AccessTools.Method(conveniences, "Refused", new[]
            {
                typeof(Container), typeof(long)
            });
            MethodInfo buildingCheck = AccessTools.Method(radius, "Building", new[]
            {
                typeof(Player)
            });
            MethodInfo hand = AccessTools.Method(radius, "HandReach", new[]
            {
                typeof(bool)
            });
            craftingChests = AccessTools.Field(conveniences, "chests");
            if (around == null || deny == null || buildingCheck == null || hand == null ||
                craftingChests == null) return false;

            // Delegates are set before the patch is applied so the postfix never runs with them
            // unset.
            building = AccessTools.MethodDelegate<Func<Player, bool>>(buildingCheck);
            handReach = AccessTools.MethodDelegate<Func<bool, float>>(hand);
            refused = AccessTools.MethodDelegate<Func<Container, long, string>>(deny);
            // The postfix runs after each Around call and receives the list that Around returned
            // as __result.
            harmony.Patch(around, postfix: new HarmonyMethod(
                typeof(BuildingFromHearts), nameof(IncludeNearbyHearts)));
            return true;
        }

        /// <summary>Appends ordinary visible heart chests while placing.</summary>
        private static void IncludeNearbyHearts(List<Container> __result)
        {
            Player player = Player.m_localPlayer;
            // Reference equality with the chests list limits the change to that one scan, and
            // other callers of Around get their result untouched. Nothing is added when there is
            // no local player or the companion's Building check fails for that player.
            if (__result == null || __result != craftingChests.GetValue(null) ||
                !player || !building(player)) return;

            Vector3 near = player.transform.position;
            float reach = handReach(true);
            long id = player.GetPlayerID();
            foreach (VaultPart part in VaultPart.LoadedParts)
            {
                // Parts without a container, or whose container has been destroyed, give a false
                // Box and are skipped.
                Container chest = part.Box;
                if (!chest) continue;
                // A chest is skipped when it is beyond reach, already listed, refused for this
                // player id (any non-null string counts as a refusal), or inside a ward the player
                // cannot access. Distances are compared squared: with a reach of 5, a chest at
                // offset (3, 0, 4) gives 25, which is not above 25, so it is kept.
                if ((chest.transform.position - near).sqrMagnitude > reach * reach ||
                    __result.Contains(chest) || refused(chest, id) != null ||
                    !PrivateArea.CheckAccess(chest.transform.position, 0, false, false))
                    continue;
                __result.Add(chest);
            }
        }
    }

    /// <summary>
    /// Supplies the hammer, heart, module and retired seal prefabs, cloned
    /// from vanilla prefabs.
    /// </summary>
    internal static class Content
    {
        internal const string HammerId = "RunevaultHammer";
        internal const string HeartId = "piece_chest_runevault";
        /// <summary>
        /// Every clone made by Clone, kept so that Prepare can add each one to every new scene's
        /// prefab list.
        /// </summary>
        private static readonly List<GameObject> prefabs = new List<GameObject>();
        /// <summary>
        /// Resolved once; Prepare invokes it so the database rebuilds its lookups after the hammer
        /// is added.
        /// </summary>
        private static readonly MethodInfo rebuild = AccessTools.Method(
            typeof(ObjectDB), "UpdateRegisters");
        /// <summary>
        /// Inactive, scene-persistent parent of all templates; once it exists, Create is not run
        /// again.
        /// </summary>
        private static GameObject root;
        private static GameObject hammer;
        private static Recipe recipe;
        /// <summary>
        /// Seal mark colours by tier index. AddSealMark reads entries 1 to 7, which match the seal
        /// tiers; entry 0 is white.
        /// </summary>
        private static readonly Color[] colors =
        {
            Color.white,
            new Color(0.78f, 0.43f, 0.22f), new Color(0.46f, 0.56f, 0.60f),
            new Color(0.79f, 0.88f, 0.93f), new Color(0.23f, 0.48f, 0.37f),
            new Color(0.65f, 0.39f, 0.85f), new Color(0.92f, 0.32f, 0.18f),
            new Color(0.92f, 0.68f, 0.17f)
        };

        /// <summary>Creates templates once, then adds/reconciles every scene.</summary>
        internal static void Prepare(ZNetScene scene)
        {
            // Templates are built on the first scene whose prefab list holds both the wood chest
            // and the vanilla hammer. If either is absent, nothing is created and a later Awake
            // tries again.
            if (!root)
            {
                // Grouping by name keeps the first prefab of each name, so duplicate names cannot
                // make ToDictionary throw.
                Dictionary<string, GameObject> src = scene.m_prefabs
                    .Where(p => p).GroupBy(p => p.name)
                    .ToDictionary(g => g.Key, g => g.First());
                if (!src.ContainsKey("piece_chest_wood") || !src.ContainsKey("Hammer")) return;
                Create(src);
            }

            // Runs for every scene and adds only templates missing from its list, so repeated
            // Awake calls do not duplicate entries.
            foreach (GameObject p in prefabs)
                if (!scene.m_prefabs.Contains(p)) scene.m_prefabs.Add(p);
            // The registers are rebuilt only when AddItem reports the hammer as newly added. That
            // rebuild re-enters AddHammer's prefix, where AddItem then returns false.
            if (ObjectDB.instance && AddItem(ObjectDB.instance))
                rebuild.Invoke(ObjectDB.instance, null);
        }

        /// <summary>
        /// Makes no change until the templates exist and the database already lists the vanilla
        /// Hammer. The recipe is added independently of the hammer, and the result is true only
        /// when the hammer itself was newly added.
        /// </summary>
        internal static bool AddItem(ObjectDB db)
        {
            if (!hammer || !recipe || !db.m_items.Any(
                p => p && p.name == "Hammer")) return false;
            bool added = !db.m_items.Contains(hammer);
            if (added) db.m_items.Add(hammer);
            if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
            return added;
        }

        private static GameObject Clone(GameObject source, string id)
        {
            // Cloning under the inactive root keeps the copy from waking up.
            GameObject copy = UnityEngine.Object.Instantiate(source, root.transform, false);
            copy.name = id;
            // The copy is active itself but still inactive in the hierarchy, so the template stays
            // dormant while its spawned copies start active.
            copy.SetActive(true);
            // Registering here is what places every template into Prepare's per-scene list.
            prefabs.Add(copy);
            return copy;
        }

        private static Piece.Requirement Cost(GameObject item, int amount)
        {
            // There is no extra cost per upgrade level, and m_recover marks the materials as
            // returned when the piece is dismantled.
            return new Piece.Requirement
            {
                m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount,
                m_amountPerLevel = 0, m_recover = true
            };
        }

        private static void Create(Dictionary<string, GameObject> src)
        {
            // Every vanilla prefab Create uses, tier materials included, is checked first. A
            // missing one throws before any template is built, which leaves root unset.
            foreach (string id in new[] {
                "Hammer", "piece_chest", "piece_chest_wood", "wood_pole",
                "piece_workbench", "Wood", "Stone", "Resin"
            }.Concat(Rules.Tiers.Select(t => t.Material)).Distinct())
                if (!src.ContainsKey(id)) throw new InvalidOperationException(
                    "Missing Valheim prefab " + id);

            // Root is inactive and survives scene loads. Its PieceTable, with a single Misc
            // category labelled Runevault, becomes the hammer's build menu.
            root = new GameObject("Runevault prefab templates");
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            PieceTable table = root.AddComponent<PieceTable>();
            table.m_categories = new List<Piece.PieceCategory> { Piece.PieceCategory.Misc };
            table.m_categoryLabels = new List<string> { "Runevault" };
            table.SetCategory(Piece.PieceCategory.Misc);

            CraftingStation station = src["piece_workbench"]
                .GetComponent<CraftingStation>();
            // The heart keeps the vanilla chest's Container and costs 12 Wood and 4 Resin at the
            // workbench.
            GameObject heart = Clone(src["piece_chest"], HeartId);
            Piece heartPiece = Setup(heart, Part.Heart, 0, "Runevault heart",
                                     "Open the shared vault here. Modules within 3 m link to the heart or each other.",
                                     station, table, Cost(src["Wood"], 12),
                                     Cost(src["Resin"], 4));
            Container heartBox = heart.GetComponent<Container>();
            // A heart with no modules has Rules.Width by Rules.BaseRows, 16 slots.
            heartBox.m_width = Rules.Width;
            heartBox.m_height = Rules.BaseRows;
            heartBox.m_name = heartPiece.m_name;
            VaultArt.ApplyHeart(heart, heartBox, heartPiece);

            for (int i = 0; i < Rules.Tiers.Length; i++)
            {
                Tier tier = Rules.Tiers[i];
                // Modules are cloned from the wood chest but lose their Container, after their
                // open and closed visuals are hidden; their rows are counted toward a heart
                // instead of holding items.
                GameObject module = Clone(src["piece_chest_wood"], Rules.ModuleId(i));
                Container box = module.GetComponent<Container>();
                if (box.m_open) box.m_open.SetActive(false);
                if (box.m_closed) box.m_closed.SetActive(false);
                UnityEngine.Object.DestroyImmediate(box);
                var costs = new List<Piece.Requirement> {
                    Cost(src["Wood"], 10), Cost(src["Resin"], 2)
                };
                // Tier 0 costs only 10 Wood and 2 Resin, while higher tiers add their material,
                // e.g. tier 2 adds 6 Iron. The description's slot count is Rows times Width, so
                // Iron's 3 rows give 24 slots.
                if (i > 0) costs.Add(Cost(src[tier.Material], tier.Cost));
                Piece piece = Setup(module, Part.Module, i,
                    tier.Name + " Runevault module",
                    "Adds " + (tier.Rows * Rules.Width) +
                    " slots. Place within 3 m of a heart or connected module.",
                    station, table, costs.ToArray());
                VaultArt.ApplyModule(module, piece, i);
            }

            // Seals start at tier 1 and get a null table, so they are registered prefabs that the
            // hammer does not offer. Their single cost is the tier material, e.g. 8 BlackMetal for
            // tier 4.
            for (int i = 1; i < Rules.Tiers.Length; i++)
            {
                Tier tier = Rules.Tiers[i];
                GameObject seal = Clone(src["wood_pole"], Rules.OldSealId(i));
                Piece piece = Setup(seal, Part.Collar, i, "Retired " + tier.Name + " seal",
                    "Dismantle to recover the original seal materials.", station,
                    null, Cost(src[tier.Material], tier.Cost));
                // Each seal's icon is its tier material's item icon.
                piece.m_icon = src[tier.Material].GetComponent<ItemDrop>().m_itemData.GetIcon();
                AddSealMark(seal, i);
            }

            hammer = Clone(src["Hammer"], HammerId);
            ItemDrop tool = hammer.GetComponent<ItemDrop>();
            // MemberwiseClone is protected, so it is reached by reflection. Shallow copies of
            // ItemData and then SharedData give this hammer objects of its own to edit, though
            // references nested inside them are still shared.
            MethodInfo clone = typeof(object).GetMethod("MemberwiseClone",
                BindingFlags.Instance | BindingFlags.NonPublic);
            tool.m_itemData = (ItemDrop.ItemData)clone.Invoke(tool.m_itemData, null);
            tool.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)clone
                .Invoke(tool.m_itemData.m_shared, null);
            // Dropping the item spawns this hammer, and m_buildPieces makes it offer the Runevault
            // table.
            tool.m_itemData.m_dropPrefab = hammer;
            tool.m_itemData.m_shared.m_name = "Runevault hammer";
            tool.m_itemData.m_shared.m_description = "Builds vault hearts and tiered storage modules.";
            tool.m_itemData.m_shared.m_buildPieces = table;
            tool.m_itemData.m_shared.m_maxQuality = 1;
            VaultArt.ApplyHammer(hammer, tool);

            // One hammer costs 5 Wood, 2 Stone and 2 Resin at a level 1 workbench.
            recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_RunevaultHammer";
            recipe.m_item = tool;
            recipe.m_enabled = true;
            recipe.m_amount = 1;
            recipe.m_minStationLevel = 1;
            recipe.m_craftingStation = station;
            recipe.m_resources = new[] { Cost(src["Wood"], 5), Cost(src["Stone"], 2), Cost(src["Resin"], 2) };
            Plugin.Instance?.Log("Registered the Runevault hammer, heart and eight module tiers.");
        }

        /// <summary>
        /// Every piece is set to Misc, enabled and built at the workbench. VaultPart records the
        /// kind as an int plus the tier, and non-heart parts (modules and seals) get a ModuleLabel.
        /// Only pieces given a table appear in the hammer menu.
        /// </summary>
        private static Piece Setup(GameObject obj, Part kind, int tier, string name, string tip,
                                   CraftingStation station, PieceTable table,
                                   params Piece.Requirement[] costs)
        {
            Piece piece = obj.GetComponent<Piece>();
            piece.m_name = name;
            piece.m_description = tip;
            piece.m_resources = costs;
            piece.m_craftingStation = station;
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_enabled = true;
            VaultPart part = obj.AddComponent<VaultPart>();
            part.kind = (int)kind;
            part.tier = tier;
            if (kind != Part.Heart)
            {
                obj.AddComponent<ModuleLabel>();
            }
            if (table) table.m_pieces.Add(obj);
            return piece;
        }

        private static void AddSealMark(GameObject post, int tier)
        {
            // colors[tier] must exist, so tier has to stay within 0 to 7.
            Material mat = MarkMaterial(colors[tier]);
            if (!mat) return;
            // A tilted diamond in the tier colour, with one ribbon per tier.
            Bar(post, mat, new Vector3(0f, .78f, 0f), new Vector3(.36f, .36f, .38f), 45f);
            // Ribbons stack 0.084 apart starting at 0.10, so tier 3 places them at 0.10, 0.184 and
            // 0.268.
            for (int ribbon = 0; ribbon < tier; ribbon++)
                Bar(post, mat, new Vector3(0f, .10f + ribbon * .084f, 0f),
                    new Vector3(.29f, .035f, .29f), 0f);
        }

        private static Material MarkMaterial(Color color)
        {
            // Falls back to Unlit/Color when Standard is not found; with neither shader, no
            // material is made and the seal gets no mark.
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Unlit/Color");
            if (!shader) return null;
            Material mat = new Material(shader) { color = color };
            // Only shaders that expose _Metallic get the 0.48 value, so the unlit fallback is left
            // plain.
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", .48f);
            return mat;
        }

        private static Renderer Bar(GameObject parent, Material mat, Vector3 position,
                                    Vector3 size, float angle)
        {
            GameObject bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bar.name = "Runevault inlay";
            // The collider is removed immediately, so the inlay adds no collision to the post.
            UnityEngine.Object.DestroyImmediate(bar.GetComponent<Collider>());
            bar.transform.SetParent(parent.transform, false);
            bar.transform.localPosition = position;
            bar.transform.localScale = size;
            // The angle rotates about local Z: 45 turns the square into a diamond, and 0 leaves
            // the ribbons flat.
            bar.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            var renderer = bar.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            return renderer;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class AddPrefabs
    {
        /// <summary>
        /// First priority puts the templates into m_prefabs ahead of other prefixes and before
        /// Awake's own body runs.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ZNetScene __instance) => Content.Prepare(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
    internal static class AddHammer
    {
        /// <summary>
        /// Every register rebuild, including ones started elsewhere, first makes sure the hammer
        /// and recipe are listed.
        /// </summary>
        private static void Prefix(ObjectDB __instance) => Content.AddItem(__instance);
    }

    /// <summary>
    /// Server-synchronised heart naming. Player text is copied as Unity rich
    /// text, so strip tags/newlines before storing it in replicated ZDO data.
    /// </summary>
    internal static class HeartNames
    {
        /// <summary>
        /// Maximum stored length, counted in UTF-16 characters.
        /// </summary>
        internal const int Limit = 32;
        /// <summary>
        /// A stable hash of a fixed string, so every peer reads and writes the name under the same
        /// ZDO key.
        /// </summary>
        private static readonly int Key = "runevault.heartName.v1".GetStableHashCode();
        /// <summary>
        /// Bound to Container's non-public CheckAccess when the class is first initialised.
        /// </summary>
        private static readonly Func<Container, long, bool> Access =
            AccessTools.MethodDelegate<Func<Container, long, bool>>(
                AccessTools.Method(typeof(Container), "CheckAccess"));

        internal static string Read(Container heart)
        {
            ZNetView view = heart.GetComponent<ZNetView>();
            // An invalid or missing view yields an empty name instead of reading a ZDO.
            return view && view.IsValid() ? view.GetZDO().GetString(Key) : "";
        }

        internal static bool CanEdit(Container heart, Player player)
        {
            // Editing requires a vault part that this client owns, container access for the
            // player's id, and ward access at the heart's position.
            return heart && player && heart.GetComponent<VaultPart>() &&
                   heart.IsOwner() && Access(heart, player.GetPlayerID()) &&
                   PrivateArea.CheckAccess(heart.transform.position, 0, false, false);
        }

        internal static bool Write(Container heart, Player player, string input)
        {
            if (!CanEdit(heart, player)) return false;
            var text = new System.Text.StringBuilder(Limit);
            // Input is trimmed first, with null treated as empty. The length check comes before
            // filtering, so at most 32 characters are kept. Example: "<b>Hi</b>" is stored as
            // "bHi/b".
            foreach (char c in (input ?? "").Trim())
            {
                if (text.Length == Limit) break;
                // Do not retain Unity rich-text markup in a networked label.
                if (c is '<' or '>' || c == '$') continue;
                // Control characters, newlines and tabs included, are dropped before the
                // whitespace test. Other whitespace, such as a non-breaking space, becomes a plain
                // space.
                if (char.IsControl(c) ||
                    char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format)
                    continue;
                text.Append(char.IsWhiteSpace(c) ? ' ' : c);
            }
            // Never leave a dangling lone surrogate from truncating a pair.
            if (text.Length > 0 && char.IsHighSurrogate(text[text.Length - 1]))
                --text.Length;
            // The final trim removes spaces left at either end, for instance when the limit cuts
            // in the middle of a phrase.
            string value = text.ToString().Trim();
            // The ZDO is written only when the value changes, yet the method still returns true
            // when it does not.
            if (Read(heart) != value)
                heart.GetComponent<ZNetView>().GetZDO().Set(Key, value);
            return true;
        }
    }

    /// <summary>
    /// Small pencil glyph drawn as UI geometry.
    /// </summary>
    public sealed class RenamePencil : MaskableGraphic
    {
        /// <summary>
        /// Three convex shapes run along a diagonal in local units: a tip triangle near (-6, -5), a
        /// body quad, and an end quad near (6, 6).
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            AddShape(mesh, new Vector2(-7, -7), new Vector2(-5, -2), new Vector2(-2, -5));
            AddShape(mesh, new Vector2(-4, -1), new Vector2(3, 6), new Vector2(6, 3),
                     new Vector2(-1, -4));
            AddShape(mesh, new Vector2(4, 7), new Vector2(6, 9), new Vector2(9, 6),
                     new Vector2(7, 4));
        }

        // Fans a convex outline into triangles from its first point.
        private void AddShape(VertexHelper mesh, params Vector2[] points)
        {
            // Indices are offset by the vertices already present, since all shapes share one
            // buffer. A quad gives triangles (0,1,2) and (0,2,3); a triangle gives one.
            int first = mesh.currentVertCount;
            foreach (Vector2 point in points)
                mesh.AddVert(point, color, Vector2.zero);
            for (int i = 1; i + 1 < points.Length; i++)
                mesh.AddTriangle(first, first + i, first + i + 1);
        }
    }

    /// <summary>
    /// Transient client-local link overlays.  Nothing here writes gameplay
    /// state, so it cannot alter ownership, storage, persistence or the
    /// server-authoritative module network.
    /// </summary>
    public sealed class LinkHighlights : MonoBehaviour
    {
        /// <summary>
        /// Reads Player's private placement ghost field each frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly Color HeartColor = new Color(.16f, 1f, .92f);
        /// <summary>
        /// Reused every frame as a position-only probe for ModuleTarget, which reads nothing but
        /// its coordinates.
        /// </summary>
        private readonly Node preview = new Node();
        private LineRenderer heartRing;
        private LineRenderer moduleRing;
        private Material material;

        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            // A ghost counts only when it is active and carries a VaultPart; linking is then true
            // for module and seal ghosts but not for hearts.
            GameObject ghost = player && player.InPlaceMode() ? Ghost(player) : null;
            VaultPart source = ghost && ghost.activeInHierarchy
                ? ghost.GetComponent<VaultPart>() : null;
            bool linking = source && source.kind != (int)Part.Heart;
            // Without a linking ghost, the hovered piece is used, falling back to a VaultPart on
            // the hovered object or its parents, inactive ones included.
            if (!linking && player)
            {
                Piece hovered = player.GetHoveringPiece();
                source = hovered ? hovered.GetComponent<VaultPart>() : null;
                if (!source)
                {
                    GameObject target = player.GetHoverObject();
                    source = target ? target.GetComponentInParent<VaultPart>(true) : null;
                }
            }

            Node heart = null;
            Node module = null;
            if (source)
            {
                Vector3 point = source.transform.position;
                preview.X = point.x; preview.Y = point.y; preview.Z = point.z;
                // Only module sources produce rings; hearts, seals and having no source leave both
                // targets null, which hides the rings.
                if (source.kind == (int)Part.Module)
                {
                    // While placing, the target is the linked part within 3 m that has the fewest
                    // hops. When hovering an existing module, that module's own resolved node is
                    // used.
                    Node target = linking
                        ? Network.ModuleTarget(VaultPart.nodes, preview)
                        : source.State;
                    heart = target == null ? null : target.Heart;
                    // The module ring shows only when the placement links to another module; a
                    // direct link to a heart lights only the heart ring.
                    if (linking && target != null && target.Part == Part.Module)
                        module = target;
                }
            }

            Mark(ref heartRing, heart, HeartColor, 1.2f);
            Mark(ref moduleRing, module, HeartColor, .96f);
        }

        private void Mark(ref LineRenderer ring, Node target, Color color, float radius)
        {
            // A null target hides any existing ring and creates nothing.
            if (target == null)
            {
                if (ring && ring.gameObject.activeSelf) ring.gameObject.SetActive(false);
                return;
            }

            // Built on first use; the radius argument is applied only here, when the circle's
            // points are laid out.
            if (!ring)
            {
                if (!material)
                {
                    Shader shader = Shader.Find("Sprites/Default") ??
                                    Shader.Find("Unlit/Color");
                    // Without either shader no ring is created and nothing is drawn; the next call
                    // tries again.
                    if (!shader) return;
                    material = new Material(shader);
                }
                var highlight = new GameObject("Runevault link highlight");
                highlight.transform.SetParent(transform, false);
                ring = highlight.AddComponent<LineRenderer>();
                ring.sharedMaterial = material;
                ring.useWorldSpace = false;
                ring.loop = true;
                ring.positionCount = 56;
                ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ring.receiveShadows = false;
                for (int i = 0; i < ring.positionCount; i++)
                {
                    // 56 points are spaced evenly around a circle in local XZ space, and loop
                    // closes the last segment back to the first.
                    float angle = i * 2f * Mathf.PI / ring.positionCount;
                    ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius,
                        0f, Mathf.Sin(angle) * radius));
                }
                // A point light with a 3 m range moves with the ring and pulses with it.
                Light wash = highlight.AddComponent<Light>();
                wash.type = LightType.Point;
                wash.range = 3f;
                wash.shadows = LightShadows.None;
            }

            ring.gameObject.SetActive(true);
            // The ring sits 0.48 above the target's stored position.
            ring.transform.position = new Vector3(
                target.X, target.Y + .48f, target.Z);
            // The pulse runs from 0 to 1 on unscaled time at 4 rad/s, a period of about 1.57 s, so
            // it keeps going when time scale is zero. Width varies from 0.045 to 0.067 and light
            // intensity from 1.1 to 1.7.
            float pulse = .5f + .5f * Mathf.Sin(Time.unscaledTime * 4f);
            ring.widthMultiplier = .045f + .022f * pulse;
            ring.endColor = ring.startColor = color;
            Light light = ring.GetComponent<Light>();
            light.color = color;
            light.intensity = 1.1f + .6f * pulse;
        }

        private void OnDestroy()
        {
            // Only the material is destroyed explicitly; the ring objects are children of this
            // object and are destroyed with it.
            if (material) Destroy(material);
        }
    }
}
