// Stand-in for the game's members and vanilla prefab parts that the roots, armour and weapons code reads: the run and
// block stamina modifiers of SEMan, the attack's eitr cost and its use, and the children, materials and components
// of the vanilla prefabs the mod copies (the oven's switches, the weapons' attach nodes, the meads' effects, ...).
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
    };

    private static void DressRoots(GameObject go)
    {
        foreach (string part in Parts)
        {
            string[] kv = part.Split('=');
            if (kv[0] != go.name) continue;
            string[] pm = kv[1].Split(':');
            Transform at = go.transform;
            foreach (string n in pm[0].TrimEnd('*').Split('/')) { var c = at.Find(n); if (c == null) { c = new GameObject(n).transform; c.SetParent(at, false); } at = c; }
            Renderer r = pm[0].EndsWith("*") ? at.gameObject.AddComponent<SkinnedMeshRenderer>() : (Renderer)at.gameObject.AddComponent<MeshRenderer>();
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
        if (go.name.StartsWith("cauldron_ext")) go.AddComponent<StationExtension>();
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
