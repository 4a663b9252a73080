// Stand-in for the game's members and vanilla prefab parts that the roots, armour and weapons code reads: the run and
// block stamina modifiers of SEMan, the attack's eitr cost and its use, and the children, materials and components
// of the vanilla prefabs the mod copies (the oven's switches, the weapons' attach nodes, the meads' effects, the game
// effects' particle systems, ...); the staffs' area damage (Aoe), the pickables' regrowth and the camera the staffs aim from.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SEMan
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
}

public partial class Attack
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr;
    // The blow of a combo this attack is (0 for the first); the game spells the field so.
    public int m_currentAttackCainLevel;
}

public partial class Humanoid
{
    [System.NonSerialized] private Attack m_previousAttack;
}

public partial class Player
{
    public float m_runStaminaDrain = 10f;
    public void UseEitr(float v) { m_eitr = Mathf.Max(0f, m_eitr - v); }
}

// A plant grows on net time: once its grow time has passed since it was planted it turns into one of its grown prefabs.
public partial class Plant
{
    [System.NonSerialized] private double m_planted;
    private void Planted() { m_planted = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; InvokeRepeating(nameof(SUpdate), 1f, 1f); }
    public void SUpdate()
    {
        if (ZNet.instance == null || ZNet.instance.GetTimeSeconds() - m_planted < m_growTime || m_grownPrefabs.Length == 0) return;
        GameObject grown = Object.Instantiate(m_grownPrefabs[Random.Range(0, m_grownPrefabs.Length)], transform.position, transform.rotation);
        grown.SetActive(true);
        Object.Destroy(gameObject);
    }
}

// A smelter keeps its fuel and its queue of items in its ZDO, as the game does ("fuel", "queued", "item0".."itemN").
public partial class Smelter
{
    private ZDO Zdo { get { var v = GetComponent<ZNetView>(); return v != null && v.IsValid() ? v.GetZDO() : null; } }
    private float m_fuel { get => Zdo?.GetFloat(ZDOVars.s_fuel, 0f) ?? 0f; set => Zdo?.Set(ZDOVars.s_fuel, value); }
    private Queue m_queue => new Queue(Zdo);
    // One piece of fuel put in (the owner writes it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_AddFuel(long sender) { m_fuel += 1f; m_fuelAddedEffects.Create(transform.position, transform.rotation, transform); }
    private sealed class Queue
    {
        private readonly ZDO z;
        internal Queue(ZDO zdo) { z = zdo; }
        public int Count => z?.GetInt(ZDOVars.s_queued, 0) ?? 0;
        public string this[int i] => z.GetString("item" + i, "");
        public void Add(string item) { z.Set("item" + Count, item); z.Set(ZDOVars.s_queued, Count + 1); }
        public void RemoveAt(int at) { int n = Count; for (int i = at; i < n - 1; i++) z.Set("item" + i, this[i + 1]); z.Set(ZDOVars.s_queued, n - 1); }
    }
}

// A hand shows a copy of the held item's "attach" model.
public partial class VisEquipment
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        Transform model = ObjectDB.instance?.GetItemPrefab(itemHash)?.transform.Find("attach");
        if (model == null) return null;
        GameObject shown = Object.Instantiate(model.gameObject, joint != null ? joint : transform, false);
        shown.SetActive(true);
        return shown;
    }
}

public static partial class VanillaPrefabs
{
    // prefab -> "child path:material" of a renderer it carries (a path ending in '*' is a skinned renderer).
    private static readonly string[] Parts =
    {
        "stone_wall_2x1=new:stone_mat", "wood_pole=new:woodpole", "wood_roof=new:straw_roof,straw_roof_alpha",
        "darkwood_beam=new:DarkWood_mat", "wood_pole_log=new:logwall", "IronNails=log:ironnails", "BlueberryBush=bush:Bush01",
        "RaspberryBush=bush:Bush01", "THSwordKrom=attach/default:krom", "AxeBerzerkr=attach/default:axeberzerkr",
        "FistBjornClaw=attach_skin/claws*:bjornclaw", "Raspberry=attach:raspberry", "HoneyGlazedChicken=attach:chicken", "SerpentStew=attach:stew",
        "Mushroom=attach:mushroom", "MushroomYellow=attach:mushroom", "Pickable_Mushroom=cluster:mushroom", "Pickable_Mushroom_yellow=cluster:mushroom", "Beech_small1=beech:beech", "Beech_small2=beech:beech", "TrophyBjornUndead=attach/default:bjornundead",
        // The game's effects whose particle systems (~) and materials the mod copies: the torch's flare and flame, the
        // potions' glows, flakes and trails, the lightning's ribbon, the sparkle, the puff, the frost hand, the poison.
        "fx_Torch_Basic=flare~:light_glow", "fx_Torch_Basic=flames~:flameball_flipbook_gradient", "vfx_Potion_health_medium=trail~:waystone_Trail",
        "vfx_Potion_stamina_medium=flare~:light_glow", "vfx_Potion_stamina_medium=flakes~:gnista", "vfx_Potion_stamina_medium=trails~:ashrain_cinder",
        "fx_Potion_frostresist=flare~:light_glow", "fx_Potion_frostresist=flakes~:gnista", "fx_JotunWitch_LightningBolt_Charge=bolt~:fireworks_trail",
        "fx_Adrenaline1=sparks~:pixel_additive", "vfx_Firework_Rocket=poof~:fireworks_poof", "fx_fenring_frost_hand=sparks~:pixel_unlit",
        "fx_fenring_frost_hand=flames~:flameball_flipbook_gradient", "vfx_Poison=smoke_world~:poison",
        // The plank, the nails and the hammer the ship repair kit's model on the ground is made of.
        "FineWood=attach:finewood", "BronzeNails=model:bronzenails", "Hammer=attach/hammer:hammer",
        "staff_iceshard_projectile=shard:iceshard",
    };

    // The fish's English names (the screw press tells by them how much bile a fish gives).
    private const string FishNames = "Fish1=Perch,Fish2=Pike,Fish3=Tuna,Fish5=Troll fish,Fish6=Giant herring,Fish7=Grouper,Fish8=Coral cod,Fish9=Anglerfish,Fish11=Magmafish,Fish12=Pufferfish";

    private static void DressRoots(GameObject go)
    {
        foreach (string fish in FishNames.Split(','))
            if (fish.StartsWith(go.name + "=")) Localization.instance.AddWord("item_" + go.name.ToLowerInvariant(), fish.Substring(go.name.Length + 1));
        foreach (string part in Parts)
        {
            string[] kv = part.Split('=');
            if (kv[0] != go.name) continue;
            string[] pm = kv[1].Split(':');
            Transform at = go.transform;
            foreach (string n in pm[0].TrimEnd('*', '~').Split('/')) { var c = at.Find(n); if (c == null) { c = new GameObject(n).transform; c.SetParent(at, false); } at = c; }
            Renderer r = pm[0].EndsWith("*") ? at.gameObject.AddComponent<SkinnedMeshRenderer>() : pm[0].EndsWith("~") ? at.gameObject.AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>() : (Renderer)at.gameObject.AddComponent<MeshRenderer>();
            if (r is MeshRenderer) at.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.right }, triangles = new[] { 0, 1, 2 } };
            var mats = new System.Collections.Generic.List<Material>();
            foreach (string m in pm[1].Split(',')) mats.Add(new Material(Shader.Find("Standard")) { name = m });
            r.sharedMaterials = mats.ToArray();
        }
        // The grappling point draws its rope with a line.
        if (go.name == "GrapplingPoint") go.AddComponent<LineRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "rope" };
        // Bjorn's claws strike in a combo of three blows.
        if (go.name == "FistBjornClaw") go.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackChainLevels = 3;
        var pick = go.GetComponent<Pickable>();
        Transform shown = go.transform.Find("bush") ?? go.transform.Find("cluster");
        if (pick != null && shown != null) pick.m_hideWhenPicked = shown.gameObject;
        if (go.name.StartsWith("Beech_small")) { var lod = go.AddComponent<LODGroup>(); lod.SetLODs(new[] { new LOD { renderers = new Renderer[] { go.GetComponentInChildren<MeshRenderer>(true) } } }); }
        // The oven: its food and fuel switches, the output point and the fire shown while working.
        if (go.name == "piece_oven") { go.AddComponent<CookingStation>(); foreach (string n in new[] { "add_food", "add_fuel", "output", "Working" }) { var c = new GameObject(n); c.transform.SetParent(go.transform, false); if (n.StartsWith("add")) c.AddComponent<Switch>(); } }
        if (go.name.StartsWith("cauldron_ext")) go.AddComponent<StationExtension>().m_craftingStation = s_holder.transform.Find("piece_cauldron").GetComponent<CraftingStation>();
        // A sapling shows one of its four stage models (young or grown, healthy or not).
        if (go.name.StartsWith("Beech_Sapling")) go.AddComponent<Plant>();
        var plant = go.GetComponent<Plant>();
        if (plant != null) foreach (string n in new[] { "healthy", "unhealthy", "healthy_grown", "unhealthy_grown" }) { var c = new GameObject(n); c.transform.SetParent(go.transform, false); c.AddComponent<MeshFilter>(); c.AddComponent<MeshRenderer>(); typeof(Plant).GetField("m_" + (n.Replace("_g", "G").Replace("y_", "y"))).SetValue(plant, c); }
        // The meads: no food, an effect named as the game names it.
        var drop = go.GetComponent<ItemDrop>();
        if (drop != null && (go.name.StartsWith("Mead") || go.name == "BarleyWine"))
        {
            var s = drop.m_itemData.m_shared;
            s.m_food = s.m_foodStamina = 0f;
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "Potion_" + System.Array.Find(Meads, m => m.EndsWith("=" + go.name)).Split('=')[0];
            se.m_name = "$se_" + se.name.ToLowerInvariant();
            se.m_ttl = 300f;
            s.m_consumeStatusEffect = se;
        }
    }

    private static readonly string[] Meads =
    {
        "health_minor=MeadHealthMinor", "stamina_minor=MeadStaminaMinor", "poisonresist=MeadPoisonResist", "tasty=MeadTasty",
        "swimmer=MeadSwimmer", "frostresist=MeadFrostResist", "TrollPheromones=MeadTrollPheromones", "strength=MeadStrength",
        "health_medium=MeadHealthMedium", "hasty=MeadHasty", "bzerker=MeadBzerker", "tamer=MeadTamer", "BugRepellent=MeadBugRepellent",
        "barleywine=BarleyWine", "stamina_medium=MeadStaminaMedium", "LightFoot=MeadLightfoot", "stamina_lingering=MeadStaminaLingering",
        "health_major=MeadHealthMajor", "eitr_minor=MeadEitrMinor", "eitr_lingering=MeadEitrLingering", "health_lingering=MeadHealthLingering",
    };
}

// An area of damage (the staffs' blasts, the fields they leave): each physics step of its life it follows its caster
// when attached, and on its first step (no hit interval) or once per hit interval it hits every character or
// destructible within its radius once (OnHit) with its damage, its attack force and the attack's hit (skill, tier).
public partial class Aoe
{
    [System.NonSerialized] private HitData m_attackHit;
    [System.NonSerialized] private float m_age;
    [System.NonSerialized] private float m_hitTimer;
    [System.NonSerialized] private bool m_hitOnce;

    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (m_attachToCaster && m_owner != null) transform.position = m_owner.transform.position;
        if (m_hitInterval > 0f ? (m_hitTimer -= dt) <= 0f : !m_hitOnce)
        {
            m_hitTimer = m_hitInterval;
            m_hitOnce = true;
            var hit = new System.Collections.Generic.HashSet<GameObject>();
            foreach (Collider c in Physics.OverlapSphere(transform.position, m_radius, Physics.AllLayers, m_useTriggers ? QueryTriggerInteraction.Collide : QueryTriggerInteraction.Ignore))
                if (hit.Add(Projectile.FindHitObject(c))) OnHit(c, c.bounds.center);
        }
        if ((m_age += dt) < m_ttl) return;
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

// A pickable regrows as in the game: one that starts picked (m_defaultPicked) or was picked is whole again, its
// picked model shown, once its respawn minutes of net time have passed (UpdateRespawn, repeated every minute).
public partial class Pickable
{
    [System.NonSerialized] private double m_pickedAt = -1.0;

    private void Awake()
    {
        if (m_defaultPicked) { m_picked = true; if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(false); }
        InvokeRepeating(nameof(UpdateRespawn), Random.Range(1f, 5f), 60f);
    }

    private void UpdateRespawn()
    {
        if (!m_picked || m_respawnTimeMinutes <= 0f || ZNet.instance == null) { m_pickedAt = -1.0; return; }
        double now = ZNet.instance.GetTimeSeconds();
        if (m_pickedAt < 0.0) m_pickedAt = now;
        if (now - m_pickedAt < m_respawnTimeMinutes * 60.0) return;
        m_picked = false;
        m_pickedAt = -1.0;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(true);
    }
}

// The game's camera follows the local player: behind his eyes along his look, looking where he looks.
public partial class GameCamera
{
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 look = player.GetLookDir();
        transform.SetPositionAndRotation(player.GetEyePoint() - look * 4f, Quaternion.LookRotation(look));
    }
}
