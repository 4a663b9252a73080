/*
 * Gives the wearer of a trophy chain a small bonus, scales the chain's copied skull fire, and
 * measures how far the body and armour stick out at the belt so the chain can hang clear of them.
 * ChainBonus creates one status effect per chain Id on first use and caches it. Keep then adds the
 * worn chain's effect and removes every other chain's effect each time it is called. ChainFit is
 * used in two steps: Parts collects the renderers and Measure reads their vertices. Vertex arrays,
 * including failed reads, are cached per mesh instance, and Signature turns the collected parts
 * into a string to compare.
 */
using HarmonyLib;
using ImmersiveTrader.Quests;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveTrader.Chains
{
    // Each trophy chain gives its wearer a small bonus, applied as a separate
    // status effect while the chain is worn.
    internal static class ChainBonus
    {
        /// <summary>
        /// Keyed by full chain Id and filled only by Of. The null check in Of rebuilds an entry
        /// whose Unity object has been destroyed, because a destroyed object compares equal to
        /// null.
        /// </summary>
        private static readonly Dictionary<string, SE_Stats> Made = new Dictionary<string, SE_Stats>();

        // Adds the bonus of the worn chain and removes every other one; the
        // dead are left alone.
        internal static void Keep(Player player, string worn)
        {
            // Effects already on a dead player are neither added nor removed.
            if (player == null || player.IsDead())
            {
                return;
            }

            SEMan eff = player.GetSEMan();
            if (eff == null)
            {
                return;
            }

            // Every defined chain is checked, not only the worn one, so switching chains swaps
            // bonuses in one call. For example, with worn "IT_TrophyChain_Moder" and Eikthyr's
            // effect active, Moder's effect is added and Eikthyr's removed. An empty worn string
            // removes them all.
            foreach (ChainDef def in TrophyChains.All)
            {
                SE_Stats part = Of(def.Id);
                if (part == null)
                {
                    continue;
                }

                bool wears = def.Id == worn;
                // Presence is looked up by the name hash, which depends on the name Of gives each
                // effect; that name must therefore differ between chains.
                bool has = eff.HaveStatusEffect(part.NameHash());
                if (wears && !has)
                {
                    // The effect is added only when missing, so repeated calls with the same worn
                    // chain change nothing.
                    eff.AddStatusEffect(part, false);
                }
                else if (!wears && has)
                {
                    eff.RemoveStatusEffect(part.NameHash(), true);
                }
            }
        }

        /// <summary>
        /// Cuts off as many characters as the prefix has, without checking the prefix itself:
        /// "IT_TrophyChain_Elder" gives "Elder". An id shorter than the prefix makes Substring
        /// throw. Unknown names give an empty string. The cases must match the switch in Of so the
        /// text describes the effect actually applied.
        /// </summary>
        internal static string Text(string id)
        {
            // One place that knows what each effect says, read off the chain's own Id.
            switch (id.Substring("IT_TrophyChain_".Length))
            {
                case "Eikthyr": return Tr.T("Running uses 1% less stamina.");
                case "Elder": return Tr.T("3% more damage when chopping trees and with the pickaxe.");
                case "Bonemass": return Tr.T("1% less blunt, slash and pierce damage taken.");
                case "Moder": return Tr.T("1% faster movement.");
                case "Yagluth": return Tr.T("1% more damage dealt.");
                case "Queen": return Tr.T("2% more eitr regeneration.");
                case "Fader": return Tr.T("Adrenaline comes 5% faster.");
                case "CryptWarden": return Tr.T("Attacks use 1% less stamina.");
                case "Draugmar": return Tr.T("1% more stamina regeneration.");
                case "Colossus": return Tr.T("1% more poison damage dealt.");
                case "Isvard": return Tr.T("1% more frost damage dealt.");
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Builds the effect for a chain Id on first request and returns the cached one afterwards.
        /// An unknown Id still gets an effect with nothing set, which is cached and returned, so
        /// Keep can add it.
        /// </summary>
        private static SE_Stats Of(string id)
        {
            if (Made.TryGetValue(id, out SE_Stats made) && made != null)
            {
                return made;
            }

            // Same prefix cut as in Text; "IT_TrophyChain_Queen" gives "Queen".
            string boss = id.Substring("IT_TrophyChain_".Length);
            // Bonemass's chain lowers the damage taken, so it gets its own class.
            SE_Stats effect = boss == "Bonemass" ? ScriptableObject.CreateInstance<SE_ChainBones>() : ScriptableObject.CreateInstance<SE_Stats>();
            // Fields named as multipliers take a factor around 1 (1.02 is 2% more), while the
            // stamina, speed and adrenaline modifiers take an offset around 0 (-0.01 is 1% less).
            // Each value matches the percentage stated in Text.
            switch (boss)
            {
                case "Eikthyr": effect.m_runStaminaDrainModifier = -0.01f; break;
                case "Elder":
                    effect.m_percentigeDamageModifiers = new HitData.DamageTypes { m_chop = 0.03f, m_pickaxe = 0.03f };
                    break;
                case "Moder": effect.m_speedModifier = 0.01f; break;
                case "Yagluth":
                    // With the skill type set to All, the 1.01 damage factor applies whatever
                    // attack skill is used.
                    effect.m_modifyAttackSkill = Skills.SkillType.All;
                    effect.m_damageModifier = 1.01f;
                    break;
                case "Queen": effect.m_eitrRegenMultiplier = 1.02f; break;
                case "Fader": effect.m_adrenalineModifier = 0.05f; break;
                case "CryptWarden": effect.m_attackStaminaUseModifier = -0.01f; break;
                case "Draugmar": effect.m_staminaRegenMultiplier = 1.01f; break;
                case "Colossus":
                    effect.m_percentigeDamageModifiers = new HitData.DamageTypes { m_poison = 0.01f };
                    break;
                case "Isvard":
                    effect.m_percentigeDamageModifiers = new HitData.DamageTypes { m_frost = 0.01f };
                    break;
                // Nothing is set here; the damage reduction lives in SE_ChainBones.OnDamaged.
                case "Bonemass": break;
                default: Plugin.Log.LogWarning("Trophy chain " + id + " has no bonus."); break;
            }
            // This name produces the hash Keep uses to find the effect on the player, so each
            // chain's name must stay unique.
            effect.name = "IT_ChainBonus_" + boss;
            effect.m_name = string.Empty;
            // Stored under the full Id, the same key the lookup at the top of Of uses.
            Made[id] = effect;
            return effect;
        }
    }

    /// <summary>
    /// After the base class has handled the hit, cuts its blunt, slash and pierce damage by 1%
    /// each: 50 slash becomes 49.5, and other damage types are left untouched.
    /// </summary>
    internal sealed class SE_ChainBones : SE_Stats
    {
        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            hit.m_damage.m_blunt *= 0.99f;
            hit.m_damage.m_slash *= 0.99f;
            hit.m_damage.m_pierce *= 0.99f;
        }
    }

    // Scales the copied skull fire of a chain: its particle speed, noise and
    // light range are multiplied by Factor once, after which it switches
    // itself off.
    internal sealed class ChainFire : MonoBehaviour
    {
        /// <summary>
        /// Set by the code that adds this component, before its third LateUpdate. The default of 1
        /// leaves speed, noise and light unchanged.
        /// </summary>
        internal float Factor = 1f;
        /// <summary>
        /// Counts LateUpdate calls; the scaling runs on the third one.
        /// </summary>
        private int frames;
        private void LateUpdate()
        {
            // The first two frames are left alone.
            if (++frames < 3)
            {
                return;
            }

            // Searches all descendants, inactive ones included, for copies named "TD skull fire".
            // If none exist yet on the third frame, nothing is scaled and the component still
            // switches off.
            foreach (Transform copy in GetComponentsInChildren<Transform>(true).Where(t => t.name == "TD skull fire"))
            {
                ParticleSystem[] all = copy.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    ParticleSystem ps = all[i];
                    // Particles already emitted are cleared, so none keep moving at the old speed
                    // once Play restarts the system with the new values.
                    ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.MainModule main = ps.main;
                    // Local simulation space makes the particles move along with the chain instead
                    // of trailing behind in the world.
                    main.simulationSpace = ParticleSystemSimulationSpace.Local;
                    main.playOnAwake = true;
                    ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
                    // Disabled modules are left alone. With Factor 0.5, an x multiplier of 2
                    // becomes 1.
                    if (velocity.enabled)
                    {
                        velocity.xMultiplier *= Factor;
                        velocity.yMultiplier *= Factor;
                        velocity.zMultiplier *= Factor;
                    }
                    ParticleSystem.NoiseModule noise = ps.noise;
                    if (noise.enabled)
                    {
                        noise.strengthMultiplier *= Factor;
                    }
                    ps.Play(false);
                }
                // The light shrinks with the flame.
                foreach (Light lt in copy.GetComponentsInChildren<Light>(true))
                {
                    lt.range *= Factor;
                }
            }
            // Turning the component off keeps the scaling to one pass; switching it on again would
            // multiply by Factor a second time.
            enabled = false;
        }
    }

    // Measures how far the body and the worn armour reach out from the hips
    // around the belt line, so a chain can be hung clear of them.
    internal static class ChainFit
    {
        /// <summary>
        /// All four values are metres in the frame's scale. Unread is the half-height of the belt
        /// band and the margin added when a shape cannot be read. HalfWidth limits the distance to
        /// the front or back. Farthest caps the outward reach, and Nearest is the smallest non-zero
        /// result.
        /// </summary>
        private const float Unread = 0.04f;
        private const float HalfWidth = 0.13f;
        private const float Farthest = 0.45f;
        private const float Nearest = 0.1f;

        /// <summary>
        /// The body model comes first, flagged Body, followed by every enabled skinned or plain
        /// mesh renderer under the active pieces in the four equipment lists named in Worn, read by
        /// reflection. Only chest and leg pieces are flagged Covering. A list that is missing or of
        /// another type is skipped.
        /// </summary>
        internal static List<Part> Parts(VisEquipment visual)
        {
            List<Part> parts = new List<Part>();
            if (visual.m_bodyModel != null)
            {
                parts.Add(new Part { Renderer = visual.m_bodyModel, Body = true });
            }
            foreach (string worn in Worn)
            {
                FieldInfo item = AccessTools.Field(typeof(VisEquipment), worn);
                if (item?.GetValue(visual) is List<GameObject> all)
                {
                    foreach (GameObject piece in all.Where(g => g != null))
                    {
                        foreach (Renderer r in piece.GetComponentsInChildren<Renderer>(false))
                        {
                            if (r.enabled && (r is SkinnedMeshRenderer || r is MeshRenderer))
                            {
                                parts.Add(new Part { Renderer = r, Covering = worn == "m_chestItemInstances" || worn == "m_legItemInstances" });
                            }
                        }
                    }
                }
            }
            return parts;
        }

        /// <summary>
        /// Skinned renderers give their shared mesh, plain ones the mesh of their MeshFilter;
        /// otherwise null.
        /// </summary>
        private static Mesh MeshOf(Renderer renderer) => renderer is SkinnedMeshRenderer s ? s.sharedMesh : (renderer.GetComponent<MeshFilter>() is MeshFilter f ? f.sharedMesh : null);

        // Everything the result can depend on, in one string: which parts there
        // are, and the mesh each of them shows.
        internal static string Signature(List<Part> parts)
            => string.Join(",", parts.Select(p => {
                // Pairs each renderer's instance ID with its mesh's ID, or 0 when there is no
                // mesh, for example "-1200:-3400". Order counts, so the same parts in a different
                // order give a different string.
                Mesh mesh = MeshOf(p.Renderer);
                return p.Renderer.GetInstanceID() + ":" + (mesh != null ? mesh.GetInstanceID() : 0);
            }));

        // The farthest reach to the side within a band around the belt height
        // (belt), and within the reach below the top (side).
        internal static void Measure(List<Part> parts, Transform hips, Frame frame, Matrix4x4 bodyPose, float top, float reach, out float belt, out float side)
        {
            // Both results start at 0 and only grow through Mathf.Max. They stay 0 when no point
            // of any part falls inside the bounds.
            belt = side = 0f;
            float bodyBelt = 0f;
            float bodySide = 0f;
            List<string> unread = new List<string>();
            int read = 0;
            foreach (Part part in parts)
            {
                Mesh mesh = MeshOf(part.Renderer);
                if (mesh == null)
                {
                    continue;
                }
                // Cached per mesh; a mesh that failed once stays unread without a new attempt.
                Vector3[] shape = Points(mesh);
                if (shape == null)
                {
                    // Unreadable utility and trinket pieces are skipped quietly; only body and
                    // covering pieces trigger the margin below.
                    if (part.Covering || part.Body)
                    {
                        unread.Add(mesh.name);
                    }
                    continue;
                }
                read++;
                SkinnedMeshRenderer skinned = part.Renderer as SkinnedMeshRenderer;
                Matrix4x4 over;
                if (skinned != null)
                {
                    // Used when the mesh has no bone named like the hips, or when its bind poses
                    // cannot be read.
                    over = bodyPose;
                    int bone = System.Array.FindIndex(skinned.bones, b => b != null && b.name == hips.name);
                    try
                    {
                        Matrix4x4[] poses = mesh.bindposes;
                        if (bone >= 0 && bone < poses.Length)
                        {
                            // A bind pose maps mesh space into that bone's local space, so the
                            // vertices are placed around the hips as at rest, whatever the current
                            // animation is.
                            over = poses[bone];
                        }
                    }
                    catch (System.Exception fault)
                    {
                        ObriNia.LogLimit.Warn(Plugin.Log, "chain.pose", "Keychain fit: a piece's rest pose cannot be read, the body's is used: " + fault.Message);
                    }
                }
                else
                {
                    // Unskinned pieces use their current placement, taken from world space into
                    // hips space.
                    over = hips.worldToLocalMatrix * part.Renderer.transform.localToWorldMatrix;
                }

                float atBelt = 0f;
                float atSide = 0f;
                foreach (Vector3 v in shape)
                {
                    Vector3 local = over.MultiplyPoint3x4(v);
                    // Distance along the frame's left axis, converted to metres by Metre. Points
                    // on the other side (0 or less) are dropped next.
                    float outward = Vector3.Dot(local, frame.Left) * frame.Metre;
                    // Keeps only points on the left side, closer than 0.45 m, and no more than
                    // 0.13 m forward or back.
                    if (outward <= 0f || outward >= Farthest || Mathf.Abs(Vector3.Dot(local, frame.Forward) * frame.Metre) > HalfWidth)
                    {
                        continue;
                    }
                    float up = Vector3.Dot(local, frame.Up) * frame.Metre;
                    // With top 0.1, the belt band runs from 0.06 to 0.14, while the side span with
                    // reach 0.3 runs from -0.2 to 0.1. A point at 0.12 counts for belt but not
                    // side.
                    if (up <= top + Unread && up >= top - Unread)
                    {
                        atBelt = Mathf.Max(atBelt, outward);
                    }
                    if (up <= top && up >= top - reach)
                    {
                        atSide = Mathf.Max(atSide, outward);
                    }
                }
                belt = Mathf.Max(belt, atBelt);
                side = Mathf.Max(side, atSide);
                // The body's own reach is kept apart to serve as the base of the margin for unread
                // shapes.
                if (part.Body)
                {
                    bodyBelt = atBelt;
                    bodySide = atSide;
                }
            }
            if (unread.Count > 0)
            {
                // A shape that could not be read may still stick out: at least
                // a little past the body.
                belt = Mathf.Max(belt, bodyBelt + Unread);
                // With body side 0.08 and an unread covering piece, side becomes at least 0.12.
                side = Mathf.Max(side, bodySide + Unread);
            }
            // Non-zero results are raised to the 0.1 m floor (0.07 becomes 0.1); 0 stays 0,
            // meaning nothing was found.
            if (belt > 0f)
            {
                belt = Mathf.Max(Nearest, belt);
            }
            if (side > 0f)
            {
                side = Mathf.Max(Nearest, side);
            }
            // Values are logged in centimetres, alongside the body's own values and the names of
            // unread meshes.
            Plugin.Log.LogInfo(string.Format("Keychain fit: belt {0:0.0} cm, side {1:0.0} cm (body {2:0.0} / {3:0.0}; shapes read {4}, not read: {5})",
                belt * 100f, side * 100f, bodyBelt * 100f, bodySide * 100f, read, unread.Count == 0 ? "none" : string.Join(", ", unread)));
        }

        // The points of a mesh, read once and kept; null when they cannot be read.
        private static Vector3[] Points(Mesh mesh)
        {
            // Keyed by mesh instance ID; a null result is stored too, so a failed read is not
            // retried.
            int id = mesh.GetInstanceID();
            if (Shapes.TryGetValue(id, out Vector3[] shape))
            {
                return shape;
            }
            Vector3[] result = null;
            try
            {
                // Readable meshes give their vertices directly; others are read back from the GPU
                // buffer by FromCard.
                result = mesh.isReadable ? mesh.vertices : FromCard(mesh);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Keychain fit: the shape of " + mesh.name + " cannot be read: " + e.Message);
            }
            Shapes[id] = result;
            return result;
        }

        // Reads the positions of a mesh that is not readable back from its
        // vertex buffer on the graphics card; only 32-bit float positions.
        private static Vector3[] FromCard(Mesh mesh)
        {
            // Only 32-bit float positions can be copied straight into floats; empty meshes or
            // other formats give null.
            if (mesh.vertexCount == 0 || !mesh.HasVertexAttribute(VertexAttribute.Position)
                || mesh.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32)
            {
                return null;
            }

            int stream = mesh.GetVertexAttributeStream(VertexAttribute.Position);
            // Stride and offset are in bytes and are turned into counts of 4-byte floats. A
            // 40-byte stride with offset 0 puts vertex i's position at values[i*10] to
            // values[i*10+2].
            int stride = mesh.GetVertexBufferStride(stream) / 4;
            int offset = mesh.GetVertexAttributeOffset(VertexAttribute.Position) / 4;
            using (GraphicsBuffer card = mesh.GetVertexBuffer(stream))
            {
                // A stride under three floats cannot hold x, y and z.
                if (card == null || stride < 3)
                {
                    return null;
                }
                float[] values = new float[mesh.vertexCount * stride];
                card.GetData(values);
                Vector3[] result = new Vector3[mesh.vertexCount];
                bool put = false;
                for (int i = 0; i < result.Length; i++)
                {
                    int at = i * stride + offset;
                    result[i] = new Vector3(values[at], values[at + 1], values[at + 2]);
                    if (result[i] != Vector3.zero)
                    {
                        put = true;
                    }
                }
                // All points zero: nothing was read back.
                return put ? result : null;
            }
        }

        /// <summary>
        /// Left, Up and Forward are the axes the hips-space points are projected on; Metre converts
        /// the projections into metres.
        /// </summary>
        internal struct Frame { internal Vector3 Left, Up, Forward; internal float Metre; }

        internal struct Part
        {
            internal Renderer Renderer;
            internal bool Body;
            internal bool Covering;
        }

        /// <summary>
        /// Field names of VisEquipment read by reflection in Parts; the first two mark a piece as
        /// Covering.
        /// </summary>
        private static readonly string[] Worn = { "m_chestItemInstances", "m_legItemInstances", "m_utilityItemInstances", "m_trinketItemInstances" };
        /// <summary>
        /// Holds every mesh read so far, failed ones as null, for the lifetime of the process.
        /// </summary>
        private static readonly Dictionary<int, Vector3[]> Shapes = new Dictionary<int, Vector3[]>();
    }
}
