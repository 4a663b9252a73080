using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ImmersiveTrader.Components;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    // Camp ground from the console ("it camps ground ..."): levels a square with the game's own
    // mud_road terrain settings, smooths a ring around it, paints it dirt and clears wild trees,
    // rocks and bushes in it. "fill" raises the ground inside a radius up to where the player stands.
    internal static class GroundTools
    {
        internal const string Help = "it camps ground [size 5-60]   (levels a square of ground around you, 25 m by default, paints it dirt and removes trees, rocks and bushes in it)"
            + " | it camps ground fill [radius 2-30]   (stand on the rim of a hole: raises the ground inside the radius up to your height, never lowers it)";

        internal static bool Command(string[] args, Terminal context)
        {
            // Returns false only when the first word is not "ground", so other camp commands can
            // still try the arguments; every handled case returns true, including errors.
            if (args.Length == 0 || args[0] != "ground") return false;
            Player player = Player.m_localPlayer;
            // Terrain ops and the scene instance map need a loaded world; without ZNetScene the
            // prefab lookups below would fail.
            if (!player || ZNetScene.instance == null) { context.AddString("Enter a world first."); return true; }

            if (args.Length > 1 && args[1] == "fill")
            {
                float radius = 8f;
                if (args.Length > 2)
                {
                    // Invariant culture so "12.5" parses the same on every system locale; an
                    // unparsable or out-of-range radius prints the help instead of guessing.
                    if (!float.TryParse(args[2], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out radius)
                        || radius < 2f || radius > 30f)
                    {
                        context.AddString(Help);
                        return true;
                    }
                }
                Vector3 at = player.transform.position;
                float stand;
                if (!ZoneSystem.instance.GetGroundHeight(at, out stand)) stand = at.y;
                // The op centre sits at ground height, not at the player's feet, so the raise
                // target is the terrain under the player even while jumping.
                at.y = stand;
                TerrainOp.Settings settings = Template("mud_road");
                settings.m_level = false;
                settings.m_smooth = false;
                settings.m_paintCleared = false;
                settings.m_paintHeightCheck = false;
                settings.m_raise = true;          // never lowers: a low rim around the hole stays put
                settings.m_raiseRadius = radius;
                // Zero delta and power with m_raise set: the op raises ground inside the radius up
                // to the centre height and leaves higher ground alone.
                settings.m_raiseDelta = 0f;
                settings.m_raisePower = 0f;
                settings.m_square = false;
                // The search radius is 2 m wider than the op so height-maps that the circle only
                // just touches are still found.
                Apply(at, radius + 2f, settings);
                context.AddString("Ground inside " + radius.ToString("F0")
                    + " m raised up to " + stand.ToString("F1") + " m (nothing was lowered)."
                    + " 'it camps refresh' next to the camp puts the board, the Lox and the wagon"
                    + " back on the new ground.");
                return true;
            }
            float size = 25f;
            if (args.Length > 1)
            {
                if (!float.TryParse(args[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out size)
                    || size < 5f || size > 60f)
                {
                    context.AddString(Help);
                    return true;
                }
            }
            // A size of 25 gives half = 12.5, so the square runs 12.5 m either side of the centre
            // on x and z.
            float half = size / 2f;
            Vector3 center = player.transform.position;
            float ground;
            if (!ZoneSystem.instance.GetGroundHeight(center, out ground)) ground = center.y;
            center.y = ground;

            // Objects are removed before levelling, so the objects still standing are the ones
            // tested against the old ground.
            int removed = RemoveObjects(center, half);
            Level(center, half);
            context.AddString("Ground " + size.ToString("F0") + " x " + size.ToString("F0") + " m levelled at "
                + ground.ToString("F1") + " m, painted as dirt; removed " + removed
                + " tree/rock/bush objects.");
            return true;
        }

        // For the camp code: clears and levels a square of the given size (5-60 m), centred on the
        // spot at its ground height. Returns the number of removed objects.
        internal static int ClearAndLevel(Vector3 center, float size)
        {
            if (ZNetScene.instance == null || ZoneSystem.instance == null) return 0;
            // Callers outside the console get the same 5-60 m range the command enforces, for
            // example a size of 100 becomes a 60 m square.
            float half = Mathf.Clamp(size, 5f, 60f) / 2f;
            float ground;
            if (!ZoneSystem.instance.GetGroundHeight(center, out ground)) ground = center.y;
            center.y = ground;
            int removed = RemoveObjects(center, half);
            Level(center, half);
            return removed;
        }

        // A fresh copy of the prefab's terrain settings, so the prefab itself is never modified.
        private static TerrainOp.Settings Template(string prefabName)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            TerrainOp original = prefab ? prefab.GetComponent<TerrainOp>() : null;
            TerrainOp.Settings settings = new TerrainOp.Settings();
            if (original != null)
            {
                // Copies every public instance field, so settings not set by the callers keep the
                // prefab's values; if the prefab or its TerrainOp is missing, the defaults of a
                // new Settings are used.
                foreach (FieldInfo field in typeof(TerrainOp.Settings).GetFields(BindingFlags.Public | BindingFlags.Instance))
                    field.SetValue(settings, field.GetValue(original.m_settings));
            }
            return settings;
        }

        private static void Level(Vector3 center, float half)
        {
            TerrainOp.Settings settings = Template("mud_road");
            settings.m_level = true;
            settings.m_levelOffset = 0f;
            // With m_square this radius is a half side, so the level area matches the square
            // cleared by RemoveObjects.
            settings.m_levelRadius = half;
            settings.m_square = true;
            settings.m_raise = false;
            settings.m_smooth = true;
            settings.m_smoothRadius = half + 3f; // blends a ring OUTSIDE the square
            settings.m_smoothPower = 3f;
            settings.m_paintCleared = true;      // dirt, no grass
            settings.m_paintHeightCheck = false; // no minimum-height test: highland ground counts too
            settings.m_paintType = TerrainModifier.PaintType.Dirt;
            // Zero radius leaves painting to the grid pass below, which covers the whole square
            // instead of a single round spot.
            settings.m_paintRadius = 0f;

            // The marked radius of half * 1.5 + 3 reaches the corners of the square (about half *
            // 1.41) and the 3 m smoothed ring.
            GroundReseat.Mark(center, half * 1.5f + 3f);  // any reseated piece on this ground is wrong now
            // Half + 4 covers the smoothing ring (half + 3) plus a metre, so every height-map the
            // blend touches takes the op.
            Apply(center, half + 4f, settings);

            // Then the dirt paint over the whole square, in overlapping round spots on a grid.
            float step = 3.2f;
            float paintRadius = 2.4f;
            // Spots step 3.2 m with a 2.4 m radius, so neighbours overlap and the diagonal gap
            // (about 2.26 m from each spot) is still painted. For size 25: 25 / 3.2 rounds up to 8
            // cells, giving 9 x 9 spots.
            int cells = Mathf.CeilToInt(half * 2f / step);
            for (int ix = 0; ix <= cells; ix++)
            {
                for (int iz = 0; iz <= cells; iz++)
                {
                    // Min clamps the last row and column to the far edge, so the square's edge is
                    // painted even when the size is not a multiple of the step.
                    Vector3 spot = new Vector3(center.x - half + Mathf.Min(ix * step, half * 2f), center.y,
                        center.z - half + Mathf.Min(iz * step, half * 2f));
                    TerrainOp.Settings paint = Template("mud_road");
                    paint.m_level = false;
                    paint.m_raise = false;
                    paint.m_smooth = false;
                    paint.m_paintCleared = true;
                    paint.m_paintHeightCheck = false;
                    paint.m_paintType = TerrainModifier.PaintType.Dirt;
                    paint.m_paintRadius = paintRadius;
                    Apply(spot, paintRadius + 1f, paint);
                }
            }
        }

        // Raises the ground inside a round radius up to `level`; nothing is lowered and the rest
        // is untouched.
        internal static void RaiseTo(Vector3 at, float radius, float level)
        {
            if (ZNetScene.instance == null) return;
            at.y = level;
            TerrainOp.Settings settings = Template("mud_road");
            settings.m_level = false;
            settings.m_smooth = false;
            settings.m_paintCleared = false;
            settings.m_paintHeightCheck = false;
            settings.m_raise = true;
            settings.m_raiseRadius = radius;
            settings.m_raiseDelta = 0f;
            settings.m_raisePower = 0f;
            settings.m_square = false;
            // Unlike the fill command, this marks the raised circle so pieces reseated there can
            // be placed again.
            GroundReseat.Mark(at, radius);
            Apply(at, radius + 2f, settings);
        }

        // Runs the op on every height-map the radius reaches, taking ownership of each terrain
        // compiler first.
        private static void Apply(Vector3 at, float radius, TerrainOp.Settings settings)
        {
            List<Heightmap> covered = new List<Heightmap>();
            Heightmap.FindHeightmap(at, radius, covered);
            foreach (Heightmap hm in covered)
            {
                TerrainComp comp = hm.GetAndCreateTerrainCompiler();
                ZNetView nview = CompView != null ? CompView.GetValue(comp) as ZNetView : null;
                // The op is only kept if the local client owns the terrain compiler, so ownership
                // is claimed first; an invalid view is skipped for the claim but the op still
                // runs.
                if (nview != null && nview.IsValid() && !nview.IsOwner())
                    nview.ClaimOwnership();
                // DoOperation is private and called through reflection with a unit scale; a
                // missing method makes DoOp null and this call throws.
                DoOp.Invoke(comp, new object[] { at, Vector3.one, settings });
            }
        }

        private static System.Collections.Generic.List<ZNetView> Instances()
        {
            // m_instances is private; only its values are read, and anything not a ZNetView is
            // skipped.
            System.Collections.IDictionary dict =
                AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance) as System.Collections.IDictionary;
            List<ZNetView> list = new List<ZNetView>();
            if (dict != null)
                foreach (object value in dict.Values)
                    if (value is ZNetView view) list.Add(view);
            return list;
        }

        private static int RemoveObjects(Vector3 center, float half)
        {
            int removed = 0;
            foreach (ZNetView view in Instances())
            {
                if (!view || !view.IsValid()) continue;
                GameObject go = view.gameObject;
                Vector3 p = go.transform.position;
                // The test is a square, not a circle, with 0.5 m slack, so an object whose root
                // sits just outside the edge but overlaps it is still cleared.
                if (Mathf.Abs(p.x - center.x) > half + 0.5f || Mathf.Abs(p.z - center.z) > half + 0.5f) continue;
                // ONLY wild trees, rocks and bushes: never pieces or anything a player or a camp put down.
                if (!NativeObjects.IsNaturalInstance(go, true)) continue;
                // Ownership is taken before Destroy so the removal is carried over the network.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
                removed++;
            }
            return removed;
        }

        private static readonly MethodInfo DoOp = AccessTools.Method(typeof(TerrainComp), "DoOperation");
        private static readonly FieldInfo CompView = AccessTools.Field(typeof(TerrainComp), "m_nview");
    }
}
