/*
 * Builds two cloned items once the game prefabs exist, a frost-throwing fist weapon and an eitr
 * soup, and then steers how the weapon attacks. Register clones a claw weapon into a projectile
 * attack that uses the ice staff's shard and trail, clones a soup with recolored materials and
 * icons, and adds a cauldron recipe. A driver polled four times a second tells ScrollFx, while the
 * weapon is held, to show crystals whose number follows the player's eitr through Count. Harmony
 * patches give a combo's last blow two bursts, move the local player's shard start to one of those
 * crystals, and add the display words again whenever a language is set up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ObriNia.ItemKit;
using ObriNia.Dungeons;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Weapons;

/// <summary>
/// The weapon is recognized everywhere, in the driver and in every patch, by comparing an item's
/// shared name with ItemName.
/// </summary>
internal static class WinterClaws
{
    internal const string ItemId = "IT_RimeclawPaws";
    internal const string FoodId = "IT_RimeberryBroth";
    /// <summary>
    /// Set only after both items were added, so a failed Register leaves it false and stays
    /// subscribed for the next prefabs event.
    /// </summary>
    private static bool registered;
    private const float ShardDamage = 30f;
    private const float ShardDamagePerLevel = 2f;
    private const float ShardEitr = 6f;
    private const float ShardSpeed = 42f;
    private const float BurstGap = 0.2f;
    private const float FoodHealth = 30f;
    private const float FoodStamina = 25f;
    private const float FoodEitr = 62f;
    private const float FoodTime = 1800f;
    private const float FoodRegen = 2f;

    /// <summary>
    /// For example "$item_" plus "it_rimeclawpaws"; the description key appends "_description" to
    /// this.
    /// </summary>
    internal static string ItemName => "$item_" + ItemId.ToLowerInvariant();

    /// <summary>
    /// Only subscribes Register; the items are built when Jotunn raises its vanilla prefabs event.
    /// </summary>
    internal static void Start(GameObject host)
    {
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    /// <summary>
    /// Unsubscribes and clears the crystal count delegate, so ScrollFx stops calling Count.
    /// </summary>
    internal static void Stop()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        ScrollFx.PlateCount = null;
    }

    private static void Register()
    {
        // Stops a second build if the event fires again after a success.
        if (registered)
        {
            return;
        }

        try
        {
            GameObject claw = PrefabManager.Instance.GetPrefab("FistBjornClaw");
            GameObject staff = PrefabManager.Instance.GetPrefab("StaffIceShards");
            GameObject shard = PrefabManager.Instance.GetPrefab("staff_iceshard_projectile");
            GameObject soup = PrefabManager.Instance.GetPrefab("CarrotSoup");
            // All four source prefabs are needed; the thrown message lists which were found, and
            // the catch below logs it without rethrowing.
            if (claw == null || staff == null || shard == null || soup == null)
            {
                throw new System.InvalidOperationException("a game prefab is missing (FistBjornClaw " + (claw != null) + ", StaffIceShards " + (staff != null)
                    + ", shard " + (shard != null) + ", CarrotSoup " + (soup != null) + ")");
            }

            MakePaws(claw, staff, shard);
            MakeFood(soup);
            registered = true;
            // After success the handler removes itself, so later prefab events no longer reach
            // Register.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            AddWords(Localization.instance);
            Plugin.Log.LogInfo("Rimeclaw Paws: 2/2 items registered by TestDung (TD_RimeclawPaws, TD_RimeberryBroth).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Rimeclaw Paws initialization: " + ex);
        }
    }

    /// <summary>
    /// Turns a clone of the claw into an elemental magic weapon that throws frost shards for eitr
    /// instead of stamina.
    /// </summary>
    private static void MakePaws(GameObject claw, GameObject staff, GameObject shardProjectile)
    {
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(ItemId, claw);
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        ItemDrop.ItemData source = claw.GetComponent<ItemDrop>().m_itemData;
        ItemDrop.ItemData.SharedData staffShared = staff.GetComponent<ItemDrop>().m_itemData.m_shared;
        drop.m_itemData = source.Clone();
        // The edits below go to the SharedData returned by Stats.Copy, which is put on the clone's
        // item data only near the end of the method.
        var shared = Stats.Copy(drop.m_itemData.m_shared);
        shared.m_name = ItemName;
        shared.m_description = ItemName + "_description";
        shared.m_skillType = Skills.SkillType.ElementalMagic;
        shared.m_maxQuality = 1;
        shared.m_weight = 1.5f;
        shared.m_damages = new HitData.DamageTypes { m_frost = ShardDamage };
        shared.m_damagesPerLevel = new HitData.DamageTypes { m_frost = ShardDamagePerLevel };
        shared.m_attackStatusEffect = null;
        shared.m_equipStatusEffect = null;
        shared.m_setName = "";
        shared.m_setSize = 0;
        shared.m_setStatusEffect = null;
        Attack baseAttack = source.m_shared.m_attack;
        Attack attack = baseAttack.Clone();
        string baseInfo = "base attack: type " + baseAttack.m_attackType + ", animation '" + baseAttack.m_attackAnimation + "', chain " + baseAttack.m_attackChainLevels + ", random animations " + baseAttack.m_attackRandomAnimations + ", stamina " + baseAttack.m_attackStamina;
        // Chain levels and animations are left as cloned from the claw; only the way the blow
        // deals damage becomes a projectile.
        attack.m_attackType = Attack.AttackType.Projectile;
        attack.m_attackProjectile = shardProjectile;
        attack.m_projectiles = 1;
        // One projectile in one burst; the Attack.Start patch raises bursts to 2 on the last chain
        // blow, with BurstGap of 0.2 seconds between them.
        attack.m_projectileBursts = 1;
        attack.m_burstInterval = BurstGap;
        attack.m_perBurstResourceUsage = true;
        attack.m_attackStamina = 0f;
        attack.m_attackEitr = ShardEitr;
        // Minimum and maximum speed, and minimum and maximum accuracy, are set equal, so each
        // shard leaves at 42 with a spread of 1.5.
        attack.m_projectileVel = ShardSpeed;
        attack.m_projectileVelMin = ShardSpeed;
        attack.m_projectileAccuracy = 1.5f;
        attack.m_projectileAccuracyMin = 1.5f;
        attack.m_launchAngle = 0f;
        attack.m_attackHeight = 1.3f;
        attack.m_attackRange = 0.8f;
        attack.m_attackOffset = 0f;
        attack.m_lastChainDamageMultiplier = 1f;
        attack.m_raiseSkillAmount = 1f;
        var staffAttack = staffShared.m_attack;
        // Start, trigger and burst effects are emptied; only the trail start effect is taken from
        // the ice staff's attack.
        attack.m_startEffect = new EffectList();
        attack.m_triggerEffect = new EffectList();
        attack.m_burstEffect = new EffectList();
        attack.m_trailStartEffect = staffAttack.m_trailStartEffect;
        shared.m_attack = attack;
        if (source.m_shared.m_secondaryAttack != null)
        {
            shared.m_secondaryAttack = source.m_shared.m_secondaryAttack.Clone();
        }

        Plugin.Log.LogInfo("Rimeclaw Paws: " + baseInfo + (shared.m_secondaryAttack != null ? "; secondary '" + shared.m_secondaryAttack.m_attackAnimation + "' (" + shared.m_secondaryAttack.m_attackType + ")" : ""));
        // The two-shard blow needs chain > 1 and a blow index of chain - 1 in the Attack.Start
        // patch, so with fewer than two levels it can never happen; this only warns.
        if (baseAttack.m_attackChainLevels < 2)
        {
            Plugin.Log.LogWarning("Rimeclaw Paws: the base attack has " + baseAttack.m_attackChainLevels + " chain level(s): the third blow of a combo cannot throw two shards.");
        }
        // The icon is the sprite RimeclawVisual.Apply returns for the new prefab.
        shared.m_icons = new[] { RimeclawVisual.Apply(prefab) };
        drop.m_itemData.m_shared = shared;
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_quality = 1;
        drop.m_itemData.m_stack = 1;
        // A new item starts at the full durability given in the copied shared data.
        drop.m_itemData.m_durability = shared.m_maxDurability;
        // A false return throws, so Register logs the failure and registered stays false.
        if (!ItemManager.Instance.AddItem(new CustomItem(prefab, fixReference: false)))
        {
            throw new System.InvalidOperationException("Jotunn rejected TD_RimeclawPaws");
        }
    }

    /// <summary>
    /// Clones the carrot soup into a food with fixed health, stamina, eitr, an 1800 second duration
    /// and regen, recolors it in winter tones and gives it a cauldron recipe.
    /// </summary>
    private static void MakeFood(GameObject soup)
    {
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(FoodId, soup);
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        ItemDrop.ItemData source = soup.GetComponent<ItemDrop>().m_itemData;
        drop.m_itemData = source.Clone();
        var shared = Stats.Copy(drop.m_itemData.m_shared);
        shared.m_name = "$item_" + FoodId.ToLowerInvariant();
        shared.m_description = shared.m_name + "_description";
        shared.m_food = FoodHealth;
        shared.m_foodStamina = FoodStamina;
        shared.m_foodEitr = FoodEitr;
        shared.m_foodBurnTime = FoodTime;
        shared.m_foodRegen = FoodRegen;
        // Maps each original material to its winter copy within this call, so a material shared by
        // several renderers becomes one copy.
        var made = new Dictionary<Material, Material>();
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // Only mesh and skinned mesh renderers are recolored; other renderers keep their
            // materials.
            if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer)
            {
                continue;
            }
            // Unity returns sharedMaterials as an array, which is edited and assigned back below
            // for the change to apply.
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
                materials[i] = WinterMaterial(materials[i], made);
            renderer.sharedMaterials = materials;
        }
        // Icons are recolored one by one; WinterSprite hands back the original sprite whenever
        // recoloring fails.
        if (shared.m_icons != null && shared.m_icons.Length > 0)
        {
            shared.m_icons = shared.m_icons.Select(WinterSprite).ToArray();
        }

        drop.m_itemData.m_shared = shared;
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_stack = 1;
        drop.m_itemData.m_quality = 1;
        if (!ItemManager.Instance.AddItem(new CustomItem(prefab, fixReference: false)))
        {
            throw new System.InvalidOperationException("Jotunn rejected TD_RimeberryBroth");
        }
        // Needs station level 1 and yields 1; costs 6 Blueberries, 2 Honey and 1 FreezeGland.
        AddRecipe(FoodId, "piece_cauldron", 1, 1, Req("Blueberries", 6), Req("Honey", 2), Req("FreezeGland", 1));
    }

    /// <summary>
    /// Amount per level defaults to 0, and the last argument, true, is the recover flag of Jotunn's
    /// RequirementConfig.
    /// </summary>
    private static RequirementConfig Req(string item, int amount, int perLevel = 0)
    {
        return new RequirementConfig(item, amount, perLevel, true);
    }

    /// <summary>
    /// Names the recipe "Recipe_" plus the item id; a rejected recipe is only logged, so the item
    /// stays registered.
    /// </summary>
    private static void AddRecipe(string id, string station, int level, int amount, params RequirementConfig[] reqs)
    {
        var config = new RecipeConfig { Name = "Recipe_" + id, Item = id, Amount = amount,
            CraftingStation = station, MinStationLevel = level, Requirements = reqs };
        if (!ItemManager.Instance.AddRecipe(new CustomRecipe(config)))
        {
            Plugin.Log.LogWarning("Rimeclaw Paws: recipe rejected: " + id);
        }
    }

    /// <summary>
    /// Returns one cached winter copy per source material; a null slot stays null.
    /// </summary>
    private static Material WinterMaterial(Material source, Dictionary<Material, Material> made)
    {
        if (source == null)
        {
            return null;
        }
        if (made.TryGetValue(source, out Material done))
        {
            return done;
        }
        // The copy keeps the source's shader and properties; only its main texture and _Color are
        // changed.
        var copy = new Material(source) { name = source.name + "_winter" };
        try
        {
            var main = source.mainTexture;
            if (main != null)
            {
                var t = Freeze(main);
                if (t != null)
                {
                    copy.mainTexture = t;
                }
            }
            if (copy.HasProperty("_Color"))
            {
                // A pale blue tint, with blue set slightly above 1 to lift that channel.
                copy.SetColor("_Color", new Color(0.92f, 0.97f, 1.04f, 1f));
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Rimeclaw Paws material " + source.name + ": " + ex.Message);
        }
        // The copy is cached even when recoloring threw, so that material is not tried again and
        // keeps the source look.
        made[source] = copy;
        return copy;
    }

    /// <summary>
    /// Cache from source texture to its frozen result, shared by materials and icons for the whole
    /// run; a null entry marks a refused texture.
    /// </summary>
    private static readonly Dictionary<Texture, Texture2D> frozen = new Dictionary<Texture, Texture2D>();

    /// <summary>
    /// Rebuilds the sprite on the frozen texture with the same rect and pixels per unit; a missing
    /// texture, a refusal or an exception returns the original sprite.
    /// </summary>
    private static Sprite WinterSprite(Sprite sprite)
    {
        if (sprite == null || sprite.texture == null)
        {
            return sprite;
        }
        try
        {
            var t = Freeze(sprite.texture);
            if (t == null)
            {
                return sprite;
            }
            var rect = sprite.rect;
            var pivot = sprite.pivot;
            // Sprite.pivot is in pixels while Sprite.Create takes a fraction of the rect, so a 64
            // by 64 rect with pivot (32, 32) gives (0.5, 0.5).
            return Sprite.Create(t, rect, new Vector2(pivot.x / rect.width, pivot.y / rect.height), sprite.pixelsPerUnit);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Rimeclaw Paws icon: " + ex.Message);
            return sprite;
        }
    }

    /// <summary>
    /// Makes a readable recolored copy of a texture by rendering it into a temporary render texture
    /// and reading it back, then maps each pixel's brightness onto an ice palette.
    /// </summary>
    private static Texture2D Freeze(Texture source)
    {
        if (frozen.TryGetValue(source, out var done))
        {
            return done;
        }
        int width = source.width, height = source.height;
        // Textures under 4 pixels on a side or over 16777216 pixels, for example larger than 4096
        // by 4096, are refused and cached as null; the long product keeps the check from
        // overflowing.
        if (width < 4 || height < 4 || (long)width * height > 16777216L)
        {
            frozen[source] = null;
            return null;
        }
        // Reading through a render texture lets the pixels be copied even when the source texture
        // is not readable from the CPU.
        var read = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var previous = RenderTexture.active;
        Texture2D frost;
        try
        {
            Graphics.Blit(source, read);
            // ReadPixels reads from the active render texture, so it is switched here and restored
            // in finally, where the temporary is also released even if reading throws.
            RenderTexture.active = read;
            // Created with mipmaps, which Apply(true, false) regenerates after the edit while
            // keeping the texture readable.
            frost = new Texture2D(width, height, TextureFormat.RGBA32, true);
            frost.ReadPixels(new Rect(0f, 0f, (float)width, (float)height), 0, 0);
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(read);
        }
        var pixels = frost.GetPixels32();
        var deep = new Color(0.10f, 0.17f, 0.28f);
        var ice = new Color(0.50f, 0.72f, 0.90f);
        var snow = new Color(0.95f, 0.98f, 1.00f);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                var pixel = pixels[y * width + x];
                // Luminance picks the place between deep ice and bright frost.
                float lum = (0.299f * pixel.r + 0.587f * pixel.g + 0.114f * pixel.b) / 255f;
                // Unity's SmoothStep clamps lum and eases between its first two arguments, so the
                // ice weight runs 0 to 0.6 and the snow weight 0.4 to 0.76. At lum 0.5 the pixel
                // is 0.3 of the way from deep to ice, then 0.58 toward snow.
                Color color = Color.Lerp(deep, ice, Mathf.SmoothStep(0f, 0.6f, lum));
                color = Color.Lerp(color, snow, Mathf.SmoothStep(0.5f, 0.95f, lum) * 0.8f);
                // Low noise patches of frost, plus a few bright crystal specks.
                float noise = Mathf.PerlinNoise(x * 40f / width, y * 40f / height);
                // Noise is sampled over 40 units across the texture whatever its size; above 0.6
                // it pulls toward snow, reaching 0.65 once noise is 1.
                if (noise > 0.6f)
                {
                    color = Color.Lerp(color, snow, Mathf.Clamp01((noise - 0.6f) * 2.5f) * 0.65f);
                }
                // Depends only on the pixel coordinates, so the specks land on the same positions
                // in every texture and every run.
                int hash = unchecked((int)((uint)(x * 73856093) ^ (uint)(y * 19349663)));
                hash = unchecked((int)((uint)(hash ^ ((uint)hash >> 13)) * 1540483477u));
                int star = unchecked((int)((uint)(hash ^ ((uint)hash >> 15)) & 1023u));
                // The low 10 bits give 1024 values; only 1016 to 1023 pass, so about 8 in 1024
                // pixels, near 0.8 percent, turn almost white.
                if ((uint)star > 1015u)
                {
                    color = Color.Lerp(color, Color.white, 0.9f);
                }
                // The source alpha is kept, so transparent parts stay transparent.
                pixels[y * width + x] = new Color32((byte)(color.r * 255f), (byte)(color.g * 255f), (byte)(color.b * 255f), pixel.a);
            }
        }
        frost.SetPixels32(pixels);
        frost.Apply(true, false);
        frost.name = (source.name ?? "tex") + "_winter";
        frost.wrapMode = source.wrapMode;
        frost.filterMode = source.filterMode;
        // Wrap and filter modes follow the source; the anisotropic level is raised to at least 4.
        frost.anisoLevel = Mathf.Max(source.anisoLevel, 4);
        frozen[source] = frost;
        return frost;
    }

    /// <summary>
    /// Crystals to show, 0 to 10, in proportion to the local player's eitr and rounded to nearest:
    /// with 62 max and 31 now, 10 * 31 / 62 + 0.5 = 5.5, floored to 5. Max eitr of 0.1 or less, or
    /// 0.05 or less now, gives 0.
    /// </summary>
    internal static int Count()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return 0;
        }
        float eitr = player.GetMaxEitr();
        float now = player.GetEitr();
        if (eitr <= 0.1f || now <= 0.05f)
        {
            return 0;
        }
        return Mathf.Clamp(Mathf.FloorToInt(10f * now / eitr + 0.5f), 0, 10);
    }

    /// <summary>
    /// True only when the current weapon's shared name equals ItemName.
    /// </summary>
    internal static bool IsHeld(Humanoid who)
    {
        if (who == null)
        {
            return false;
        }
        ItemDrop.ItemData weapon = who.GetCurrentWeapon();
        return weapon != null && weapon.m_shared != null && weapon.m_shared.m_name == ItemName;
    }

    /// <summary>
    /// Adds names and descriptions of both items through Localization's private AddWord, with keys
    /// stripped of their leading '$'; a null localization is ignored.
    /// </summary>
    internal static void AddWords(Localization loc)
    {
        if (loc == null)
        {
            return;
        }
        var add = AccessTools.Method(typeof(Localization), "AddWord");
        void Put(string key, string value) => add.Invoke(loc, new object[] { key.TrimStart('$'), value });
        Put(ItemName, "Rimeclaw Paws");
        Put(ItemName + "_description", "Bjorn's paws, frozen through in a mountain winter. Each blow throws a shard of ice from the crystals behind your back; the crystals are your eitr, and they grow back as it does. The third blow of a combo throws two.");
        string food = "$item_" + FoodId.ToLowerInvariant();
        Put(food, "Rimeberry Broth");
        Put(food + "_description", "A cold, sweet broth. It fills the mind with eitr.");
    }
}

/// <summary>
/// Keeps ScrollFx's crystal display in step with whether the local player holds the weapon,
/// checking four times a second.
/// </summary>
internal sealed class WinterClawsDriver : MonoBehaviour
{
    private float next;
    /// <summary>
    /// Whether the display was turned on, so it is cleared only once after the weapon is put away
    /// or the player is gone.
    /// </summary>
    private bool on;

    private void Update()
    {
        if (Time.time < next)
        {
            return;
        }
        next = Time.time + 0.25f;
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            // With no local player, the display is cleared through Sync(null), and only if it had
            // been turned on.
            if (on)
            {
                ScrollFx.PlateCount = null;
                ScrollFx.Sync(null);
                on = false;
            }
            return;
        }
        // While the weapon is held, the count delegate and the "winterpaws" set are sent again at
        // every poll.
        if (WinterClaws.IsHeld(player))
        {
            ScrollFx.PlateCount = WinterClaws.Count;
            ScrollFx.Sync(new[] { "winterpaws" });
            on = true;
        }
        else if (on)
        {
            ScrollFx.Sync(Array.Empty<string>());
            ScrollFx.PlateCount = null;
            on = false;
        }
    }
}

// The last blow of a combo throws a second shard.
[HarmonyPatch(typeof(Attack), "Start")]
internal static class WinterClawsAttackStart
{
    private static readonly AccessTools.FieldRef<Attack, int> Level = AccessTools.FieldRefAccess<Attack, int>("m_currentAttackCainLevel");

    /// <summary>
    /// Acts only when Attack.Start succeeded for a projectile attack of this weapon.
    /// </summary>
    private static void Postfix(Attack __instance, bool __result, Humanoid character, ItemDrop.ItemData weapon)
    {
        if (!__result || character == null || weapon == null || weapon.m_shared == null || weapon.m_shared.m_name != WinterClaws.ItemName || __instance.m_attackType != Attack.AttackType.Projectile)
        {
            return;
        }
        int chain = __instance.m_attackChainLevels;
        int index = Level(__instance);
        // Two bursts on the last blow of a chain, otherwise one: with chain 3, blows 0 and 1 throw
        // one shard and blow 2 throws two.
        __instance.m_projectileBursts = chain > 1 && index == chain - 1 ? 2 : 1;
    }
}

// Shards leave from a crystal behind the player, unless a solid stands
// between the player and that crystal.
[HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
internal static class WinterClawsSpawnPoint
{
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
    private static readonly AccessTools.FieldRef<Attack, Humanoid> Owner = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

    /// <summary>
    /// Only the local player's shots of this weapon are moved; the crystal position comes from
    /// ScrollFx.PlateShard.
    /// </summary>
    private static void Postfix(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
    {
        ItemDrop.ItemData weapon = Weapon(__instance);
        Humanoid owner = Owner(__instance);
        if (weapon == null || owner == null || owner != Player.m_localPlayer || weapon.m_shared.m_name != WinterClaws.ItemName || __instance.m_attackType != Attack.AttackType.Projectile)
        {
            return;
        }
        int count = WinterClaws.Count();
        var solid = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
        var hit = default(RaycastHit);
        // The crystal at index count is used when PlateShard finds it and its open value is at
        // least 0.02; otherwise the one at count - 1 is tried.
        if ((ScrollFx.PlateShard(count, out Vector3 point, out float open) && open >= 0.02f)
            || ScrollFx.PlateShard(count - 1, out point, out open))
        {
            // A linecast from the player's center against solid layers; when it is blocked, the
            // game's own spawn point and aim direction are kept.
            if (!Physics.Linecast(owner.GetCenterPoint(), point, out hit, solid))
            {
                spawnPoint = point;
                // The aim direction is worked out again from the new start point.
                aimDir = owner.GetAimDir(point);
            }
        }
    }
}

/// <summary>
/// After each SetupLanguage run, the item words are added again to that localization instance.
/// </summary>
[HarmonyPatch(typeof(Localization), "SetupLanguage")]
internal static class WinterClawsLanguagePatch
{
    private static void Postfix(Localization __instance)
    {
        WinterClaws.AddWords(__instance);
    }
}
