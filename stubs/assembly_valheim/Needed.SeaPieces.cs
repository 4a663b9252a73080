// Stand-in for the game's prefabs that the sea's wrecks, its corsairs and the pirate dens copy (assembly_valheim's
// scene prefabs): the log walls the den's lift is built from, the log drawbridge a den bars, Morkhalla's drawbridge
// with its tall chain and the chain link the cranes and the lift hang on, the fence, gate and standing lights of each
// land, the moving grate's beams, the shipwreck pieces and whole wrecks an event sets afloat, the crate, barrel and
// fish models, the weapons and armour of the corsairs' tiers, the baits and bolts; the pieces the notice boards of
// ImmersiveTrader-boards.cfg are built from (iron-bound poles and beams, roof ridges, vines, the cartography table, the
// 45-degree braces), which the dungeons' levers, catapult and swinging axe copy too; and the game's thunderstorm weather
// (EnvMan's "ThunderStorm" with its Thunder object, shown while it is the weather, as EnvMan shows each weather's object).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class VanillaPrefabs
{
    // name=size of its model (x*y*z metres); a name without a size has a one-metre one.
    private const string DenPieces =
        "wood_wall_log=2*0.5*0.5,wood_wall_log_4x0.5=4*0.5*0.5,piece_drawbridge_log=4*0.4*6,Morkhalla_Drawbridge=6*0.5*8,wood_fence=2*1*0.2,"
        + "wood_gate=2*2*0.2,piece_groundtorch_wood,piece_groundtorch_green,piece_groundtorch_blue,piece_groundtorch_mist,"
        + "piece_dvergr_lantern_pole,CastleKit_groundtorch,piece_brazierfloor01,wood_beam_1=1*0.2*0.2,wood_pole2=0.2*2*0.2,stone_arch=4*2*1,"
        + "shipwreck_karve_bottomboards=6*0.5*2,shipwreck_karve_bow=2*2*3,shipwreck_karve_dragonhead=1*2*1,shipwreck_karve_stern=2*2*3,"
        + "shipwreck_karve_sternpost=0.5*3*1,shipwreck_vikingship_front=4*3*6,shipwreck_vikingship_frontpiece=1*4*2,"
        + "shipwreck_vikingship_mast1=0.5*10*0.5,shipwreck_vikingship_rear=4*3*6,"
        + "woodiron_pole=0.2*2*0.2,woodiron_beam=2*0.2*0.2,wood_roof_top=2*0.5*2,darkwood_roof_top=2*0.5*2,vines=2*2*0.1,"
        + "piece_cartographytable=2*1.2*1,wood_log_45=2.8*2.8*0.4,wood_beam_45=1.4*1.4*0.2";
    private const string SeaItems =
        "OneHandedWeapon:AxeJotunBane,FistBjornUndeadClaw,FistFenrirClaw,KnifeSilver,KnifeSkollAndHati,MaceNeedle,SpearCarapace,SpearSplitner,"
        + "SwordMistwalker,SwordNiedhogg,StaffClusterbomb,StaffLightning;"
        + "TwoHandedWeapon:AtgeirHimminAfl,THSwordSlayer;Bow:BowAshlands,BowSpineSnap,CrossbowRipper;"
        + "Shield:ShieldBlackmetalTower,ShieldCarapace,ShieldCarapaceBuckler,ShieldFlametal,ShieldFlametalTower,ShieldIronTower,ShieldSerpentscale;"
        + "Helmet:HelmetBerserkerUndead,HelmetFlametal,HelmetLox;Chest:ArmorBerserkerUndeadChest,ArmorFlametalChest,ArmorLoxChest;"
        + "Legs:ArmorBerserkerUndeadLegs,ArmorFlametalLegs,ArmorLoxLegs;Ammo:ArrowCharred,BoltBlackmetal,BoltCarapace,BoltCharred;"
        + "Material:FishingBaitAshlands,FishingBaitCave,FishingBaitForest,FishingBaitMistlands,FishingBaitPlains,FishingBaitSwamp";

    private static void SeaDen(List<GameObject> list)
    {
        foreach (string group in SeaItems.Split(';'))
        {
            string[] kv = group.Split(':');
            var type = (ItemDrop.ItemData.ItemType)System.Enum.Parse(typeof(ItemDrop.ItemData.ItemType), kv[0]);
            foreach (string name in kv[1].Split(',')) list.Add(MakeItem(name, type));
        }
        foreach (string entry in DenPieces.Split(','))
        {
            string[] kv = entry.Split('=');
            float[] size = kv.Length > 1 ? kv[1].Split('*').Select(float.Parse).ToArray() : new[] { 1f, 1f, 1f };
            GameObject go = MakePiece(kv[0]);
            string material = kv[0] == "piece_drawbridge_log" ? "drawbridg_log" : kv[0].StartsWith("shipwreck_") ? "ship_worn" : "wood";
            // The model: the piece's new look, its worn one (the drawbridge's planks have their own worn material).
            GameObject model = Model("new", go.transform, new Vector3(size[0], size[1], size[2]), material);
            var wear = go.GetComponent<WearNTear>();
            wear.m_new = model;
            wear.m_worn = Model("worn", go.transform, new Vector3(size[0], size[1], size[2]), material + "_worn");
            wear.m_worn.SetActive(false);
            if (kv[0].Contains("drawbridge") || kv[0] == "wood_gate") go.AddComponent<Door>().m_name = go.GetComponent<Piece>().m_name;
            // Morkhalla's drawbridge hangs on a chain: a mesh 8 m long and a few centimetres thick.
            if (kv[0] == "Morkhalla_Drawbridge") Model("chain", go.transform, new Vector3(0.2f, 8f, 0.2f), "chain").transform.localPosition = new Vector3(2.8f, 4f, 0f);
            list.Add(go);
        }
        // Morkhalla's chain link: a link model (no piece) the lift's chains are made of.
        GameObject link = Make("Morkhalla_ChainLink");
        Model("link", link.transform, new Vector3(0.15f, 0.5f, 0.08f), "chain");
        list.Add(link);
        // Whole wrecks lie on the sea bed: destructible hulls with a model and a collider.
        for (int i = 1; i <= 4; i++)
        {
            GameObject wreck = Make("ShipWreck0" + i);
            wreck.AddComponent<Destructible>();
            wreck.AddComponent<BoxCollider>().size = new Vector3(4f, 3f, 12f);
            Model("model", wreck.transform, new Vector3(4f, 3f, 12f), "ship_worn");
            list.Add(wreck);
        }
        // The crate and the barrel have a model (the sea's barrel crate copies the barrel's into the crate).
        foreach (GameObject go in list.Where(g => g.name == "CargoCrate" || g.name == "barrell" || g.name == "barrel"))
            Model("model", go.transform, go.name == "CargoCrate" ? Vector3.one : new Vector3(0.8f, 1.2f, 0.8f), go.name == "CargoCrate" ? "crate" : "barrel");
        // The fish have a model (a shoal draws its fish with it).
        foreach (GameObject go in list.Where(g => g.name.StartsWith("Fish") && g.name.Substring(4).All(char.IsDigit)))
            Model("model", go.transform, new Vector3(0.2f, 0.25f, 0.8f), "fish");
        // The effects the den's moving parts and the storm's discharges play.
        foreach (string name in new[] { "sfx_stonedoor_sliding_open", "sfx_rock_destroyed", "fx_lightningweapon_hit" }) list.Add(Make(name));
    }

    private static GameObject Model(string name, Transform parent, Vector3 size, string material)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.up * size.y * 0.5f;
        Vector3 h = size * 0.5f;
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, vertices = corners, triangles = new[] { 0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5 } };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = material };
        return go;
    }

    // The thunderstorm's effects: its flash lights the sky a moment, its thunder is a sound; both go by themselves.
    internal static GameObject ThunderEffect(string name, bool light)
    {
        GameObject go = Make(name);
        Object.DestroyImmediate(go.GetComponent<ZNetView>());
        if (light) go.AddComponent<Light>().type = LightType.Directional;
        var gone = go.AddComponent<TimedDestruction>();
        gone.m_timeout = light ? 0.5f : 4f;
        gone.m_triggerOnAwake = true;
        return go;
    }
}

public partial class EnvMan
{
    // The thunderstorm weather: wet, foggy and windy, with the Thunder object that flashes while it is the weather.
    private void AddThunderStorm()
    {
        var thunder = new GameObject("Thunder");
        thunder.SetActive(false);
        thunder.transform.SetParent(transform, false);
        var flashes = thunder.AddComponent<Thunder>();
        flashes.m_flashEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = VanillaPrefabs.ThunderEffect("vfx_lightning_flash", true) } };
        flashes.m_thunderEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = VanillaPrefabs.ThunderEffect("sfx_thunder", false) } };
        m_environments.Add(new EnvSetup
        {
            m_name = "ThunderStorm", m_isWet = true, m_windMin = 0.8f, m_windMax = 1f, m_envObject = thunder,
            m_fogDensityDay = 0.03f, m_fogDensityEvening = 0.03f, m_fogDensityMorning = 0.03f, m_fogDensityNight = 0.04f,
        });
    }

    // Every frame the weather the game wants (the forced one, else the default) is set.
    private void Update()
    {
        EnvSetup wanted = m_forceEnv.Length > 0 ? GetEnv(m_forceEnv) : m_environments.FirstOrDefault(e => e.m_default) ?? m_environments.FirstOrDefault();
        SetEnv(wanted, 1f, 0f, 0f, 0f, Time.deltaTime);
    }

    // A weather part way from a to b: a's effects, b's name; the fog and wind between, b's cold and dark from halfway.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private EnvSetup InterpolateEnvironment(EnvSetup a, EnvSetup b, float i)
    {
        EnvSetup mix = a.Clone();
        mix.m_name = b.m_name;
        mix.m_fogDensityDay = Mathf.Lerp(a.m_fogDensityDay, b.m_fogDensityDay, i);
        mix.m_fogDensityNight = Mathf.Lerp(a.m_fogDensityNight, b.m_fogDensityNight, i);
        mix.m_fogDensityMorning = Mathf.Lerp(a.m_fogDensityMorning, b.m_fogDensityMorning, i);
        mix.m_fogDensityEvening = Mathf.Lerp(a.m_fogDensityEvening, b.m_fogDensityEvening, i);
        mix.m_windMin = Mathf.Lerp(a.m_windMin, b.m_windMin, i);
        mix.m_windMax = Mathf.Lerp(a.m_windMax, b.m_windMax, i);
        if (i >= 0.5f)
        {
            mix.m_isFreezing = b.m_isFreezing; mix.m_isFreezingAtNight = b.m_isFreezingAtNight;
            mix.m_isCold = b.m_isCold; mix.m_isColdAtNight = b.m_isColdAtNight; mix.m_alwaysDark = b.m_alwaysDark;
        }
        return mix;
    }

    // The weather's own object shows while it is the weather; every other weather's is hidden.
    private void ShowEnvObject(EnvSetup env)
    {
        foreach (EnvSetup e in m_environments)
            if (e.m_envObject != null && (env == null || e.m_envObject != env.m_envObject)) e.m_envObject.SetActive(false);
        if (env != null && env.m_envObject != null) env.m_envObject.SetActive(true);
    }
}
