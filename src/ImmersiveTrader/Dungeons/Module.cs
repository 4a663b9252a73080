/*
 * Registers the trader dungeons and hooks them into the game's startup. Init adds the guard and
 * clock components to the plugin's object, queues item registration for the vanilla-prefabs event,
 * and registers eight dungeon entries, two per template. Each factory fixes one template's texts
 * and cooldown setting and passes that template to both DungeonGuard.LimitOf and DungeonRun.Start.
 * The Harmony patches register dungeon prefabs after the network scene wakes and release them
 * before it is destroyed. They also add the cog item and check trophies whenever the object
 * database wakes or copies another. Command handles the 'it dung' console subcommands.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using ObriNia.Crafting;
using ObriNia.Dungeons;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Dungeons;

/// <summary>The bridge: registers the trader dungeons and answers the 'it dung' command.</summary>
internal static class Module
{
    /// <summary>
    /// DungeonIdOf maps a template only to these four ids, never to the second entry that shares
    /// the template.
    /// </summary>
    internal const string CryptId = "it_crypt";
    internal const string SwampId = "it_swamp";
    internal const string ChasmId = "it_chasm";
    internal const string IceId = "it_ice";

    /// <summary>The dungeon id of one of the game's dungeon templates ("d_crypt", "d_swamp", "d_chasm", "d_ice"),
    /// or null.</summary>
    internal static string DungeonIdOf(string template) =>
        string.Equals(template, "d_crypt", StringComparison.OrdinalIgnoreCase) ? CryptId
        : string.Equals(template, "d_swamp", StringComparison.OrdinalIgnoreCase) ? SwampId
        : string.Equals(template, "d_chasm", StringComparison.OrdinalIgnoreCase) ? ChasmId
        : string.Equals(template, "d_ice", StringComparison.OrdinalIgnoreCase) ? IceId
        : null;

    /// <summary>
    /// Each call adds another guard and clock to the plugin's object and registers all eight
    /// entries again.
    /// </summary>
    internal static void Init(BaseUnityPlugin plugin)
    {
        _ = plugin.gameObject.AddComponent<DungeonGuard>();
        _ = plugin.gameObject.AddComponent<DungeonClock>();
        // Items are added only once the game's own prefabs exist.
        PrefabManager.OnVanillaPrefabsAvailable += Items.Register;

        // Each template gets two entries with different ids and traders, so two traders offer the
        // same dungeon, each with its own id.
        TraderDungeonApi.Register(Crypt(CryptId, "midka"));
        TraderDungeonApi.Register(Crypt("it_crypt_troldad", "troldad"));
        TraderDungeonApi.Register(Swamp(SwampId, "garvinia"));
        TraderDungeonApi.Register(Swamp("it_swamp_mokra", "mokra_dzika"));
        TraderDungeonApi.Register(Chasm(ChasmId, "grimvald"));
        TraderDungeonApi.Register(Chasm("it_chasm_rudy", "rudy_warg"));
        TraderDungeonApi.Register(Ice(IceId, "hrothgar"));
        TraderDungeonApi.Register(Ice("it_ice_ylva", "ylva_frost"));
    }

    /// <summary>
    /// DurationMinutes is the guard's limit for "d_ice" divided by 60 and truncated, so a limit of
    /// 1,790 gives 29. In RewardAt, level 3 gives three wards and scrolls, level 2 gives one of
    /// each, level 4 and above gives two of each, and level 1 or below gives one of either.
    /// </summary>
    private static TraderDungeon Ice(string id, string trader) => new()
    {
        Id = id,
        TraderId = trader,
        Name = Tr.N("The Rimeguard's Caves"),
        Description = Tr.N("Frost caves under the peaks where the Fenring cultists keep three crypts, a cave of runes and a door that only a key opens. Beyond it the ice runs down to the hall of the Rimeguard."),
        Boss = Tr.N("Isvard the Rimeguard"),
        Reward = Tr.N("1 ward, 1 scroll, shells"),
        DurationMinutes = (int)(DungeonGuard.LimitOf("d_ice") / 60f),
        Difficulty = 1,
        LevelReputation = [2, 3, 4, 5],
        RewardAt = level => level switch
        {
            > 1 => level switch
            {
                3 => Tr.N("3 wards and scrolls, shells"),
                2 => Tr.N("1 ward, 1 scroll, shells"),
                _ => Tr.N("2 wards, 2 scrolls, shells"),
            },
            _ => Tr.N("1 ward or 1 scroll, shells"),
        },
        ConfiguredCooldown = () => ActivitySettings.RimeguardCavesCooldown.Value,
        StartAt = (player, anchor, level) => DungeonRun.Start(player, anchor, "d_ice", level),
    };

    /// <summary>
    /// Built like Ice, but with the "d_chasm" template, its own texts and the Molten Chasm cooldown
    /// setting.
    /// </summary>
    private static TraderDungeon Chasm(string id, string trader) => new()
    {
        Id = id,
        TraderId = trader,
        Name = Tr.N("The Molten Chasm"),
        Description = Tr.N("A vast hall of dead stone over a sea of lava. Stone bridges hang on chains or climb out of the fire for those who read its locks; the Hollow Knight waits at the far end."),
        Boss = Tr.N("Draugmar the Hollow Knight"),
        Reward = Tr.N("1 ward, 1 scroll, shells"),
        DurationMinutes = (int)(DungeonGuard.LimitOf("d_chasm") / 60f),
        Difficulty = 1,
        LevelReputation = [2, 3, 4, 5],
        RewardAt = level => level switch
        {
            > 1 => level switch
            {
                3 => Tr.N("3 wards and scrolls, shells"),
                2 => Tr.N("1 ward, 1 scroll, shells"),
                _ => Tr.N("2 wards, 2 scrolls, shells"),
            },
            _ => Tr.N("1 ward or 1 scroll, shells"),
        },
        ConfiguredCooldown = () => ActivitySettings.MoltenChasmCooldown.Value,
        StartAt = (player, anchor, level) => DungeonRun.Start(player, anchor, "d_chasm", level),
    };

    /// <summary>
    /// Built like Ice, but with the "d_crypt" template, its own cooldown setting and rewards
    /// without shells.
    /// </summary>
    private static TraderDungeon Crypt(string id, string trader) => new()
    {
        Id = id,
        TraderId = trader,
        Name = Tr.N("The Forgotten Crypt"),
        Description = Tr.N("An old burial crypt, sealed long ago. Something still guards its deepest vault, and the dead there do not rest."),
        Boss = Tr.N("Crypt Warden"),
        Reward = Tr.N("1 ward, 1 scroll"),
        DurationMinutes = (int)(DungeonGuard.LimitOf("d_crypt") / 60f),
        Difficulty = 1,
        LevelReputation = [2, 3, 4, 5],
        RewardAt = level => level switch
        {
            > 1 => level switch
            {
                3 => Tr.N("3 wards and scrolls"),
                2 => Tr.N("1 ward, 1 scroll"),
                _ => Tr.N("2 wards, 2 scrolls"),
            },
            _ => Tr.N("1 ward or 1 scroll"),
        },
        ConfiguredCooldown = () => ActivitySettings.ForgottenCryptCooldown.Value,
        StartAt = (player, anchor, level) => DungeonRun.Start(player, anchor, "d_crypt", level),
    };

    /// <summary>
    /// Built like Ice, but with the "d_swamp" template and the Drowned Crypt cooldown setting.
    /// </summary>
    private static TraderDungeon Swamp(string id, string trader) => new()
    {
        Id = id,
        TraderId = trader,
        Name = Tr.N("The Drowned Crypt"),
        Description = Tr.N("A crypt the swamp has swallowed: black water, rusted gates and dead that will not stay down. Something huge sleeps under the floor of its deepest hall."),
        Boss = Tr.N("Mirebound Colossus"),
        Reward = Tr.N("1 ward, 1 scroll, shells"),
        DurationMinutes = (int)(DungeonGuard.LimitOf("d_swamp") / 60f),
        Difficulty = 1,
        LevelReputation = [2, 3, 4, 5],
        RewardAt = level => level switch
        {
            > 1 => level switch
            {
                3 => Tr.N("3 wards and scrolls, shells"),
                2 => Tr.N("1 ward, 1 scroll, shells"),
                _ => Tr.N("2 wards, 2 scrolls, shells"),
            },
            _ => Tr.N("1 ward or 1 scroll, shells"),
        },
        ConfiguredCooldown = () => ActivitySettings.DrownedCryptCooldown.Value,
        StartAt = (player, anchor, level) => DungeonRun.Start(player, anchor, "d_swamp", level),
    };

    /// <summary>'it dung': start a run, go back to the trader, reset cooldowns or rooms, or test creatures.</summary>
    internal static void Command(string[] args, Terminal context)
    {
        // With no local player, back, cooldown and reset do nothing silently, and start prints its
        // usage line.
        var player = Player.m_localPlayer;
        // The subcommand is lowercased; a missing one is empty and falls through to the help list.
        var sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";

        if (sub == "back")
        {
            if (player != null)
            {
                // TryBack supplies the stored return position and rotation and fails when no run
                // is active.
                if (!DungeonRun.TryBack(player, out var backPos, out var backRot))
                {
                    context.AddString("You are on no dungeon run.");
                }
                else
                {
                    // The return position was read before End is called, which finishes the run.
                    _ = player.TeleportTo(backPos, backRot, true);
                    DungeonRun.End(player);
                    context.AddString("Back at the trader; the dungeon run is over.");
                }
            }
            return;
        }

        if (sub == "start")
        {
            // The short names map to template names; anything else becomes empty, which leads to
            // the usage line.
            var dungeon = args.Length > 2
                ? args[2].ToLowerInvariant() switch
                {
                    "crypt" => "d_crypt",
                    "swamp" => "d_swamp",
                    "chasm" => "d_chasm",
                    "ice" => "d_ice",
                    _ => "",
                }
                : "";
            if (player == null || dungeon.Length == 0)
            {
                context.AddString("Usage: it dung start <crypt|swamp|chasm|ice> [level 1-4]");
            }
            else
            {
                // The level is clamped to 1–4, so "9" becomes 4 and "0" becomes 1; a missing or
                // non-numeric level gives 2.
                var level = args.Length > 3 && int.TryParse(args[3], out var l) ? Mathf.Clamp(l, 1, 4) : 2;
                // A null anchor starts the run from where the player stands; the return value
                // decides which message is shown.
                context.AddString(DungeonRun.Start(player, null, dungeon, level)
                    ? $"Starting {dungeon} (level {level}); 'it dung back' takes you out."
                    : "The run could not start (are you in a dungeon already? 'it dung back').");
            }
            return;
        }

        if (sub == "cooldown")
        {
            if (player != null)
            {
                // One trader's entries are joined with all entries, and Distinct drops those
                // listed twice before each cooldown is reset.
                foreach (var dungeon in TraderDungeonApi.ForTrader("midka").Concat(TraderDungeonApi.All()).Distinct())
                {
                    TraderDungeonApi.ResetCooldown(player, dungeon.Id);
                }
                context.AddString("Every dungeon's cooldown is reset for you.");
            }
            return;
        }

        if (sub == "reset")
        {
            if (player != null)
            {
                // Only a template room within 150 m is reset; otherwise the command says none is
                // near.
                var room = TemplateRoom.Nearest(player.transform.position, 150f);
                if (room == null)
                {
                    context.AddString("No dungeon room within 150 m.");
                }
                else
                {
                    room.ResetRoom();
                    context.AddString("The dungeon's mechanisms are back as they were made (gates closed, torches dark, creatures and chest made again).");
                }
            }
            return;
        }

        if (sub == "warrior")
        {
            // Unlike start, the level here is not clamped and is passed on as typed, with 2 as the
            // default.
            var level = args.Length > 2 && int.TryParse(args[2], out var l) ? l : 2;
            context.AddString(Creatures.SpawnAhead(player, Items.Warrior, level, true));
            return;
        }

        if (sub == "test_brothers")
        {
            var level = args.Length > 2 && int.TryParse(args[2], out var l) ? l : 2;
            context.AddString(Brother.SpawnTrio(player, level));
            return;
        }

        if (sub == "test_wraith")
        {
            var level = args.Length > 2 && int.TryParse(args[2], out var l) ? l : 2;
            context.AddString(MireWraith.SpawnAhead(player, level));
            return;
        }

        if (sub == "env")
        {
            if (EnvMan.instance != null)
            {
                // Passing an empty string lifts any forced environment.
                EnvMan.instance.SetForceEnvironment("");
            }
            context.AddString("Forced environment lifted.");
            return;
        }

        // Any other or missing subcommand prints this list.
        context.AddString("it dung start <crypt|swamp|chasm|ice> [level 1-4] - a run of that dungeon from where you stand (no reputation, no cooldown)");
        context.AddString("it dung back      - out of the dungeon, back to the trader (the run ends, its copy is cleared)");
        context.AddString("it dung cooldown  - reset your dungeon cooldowns");
        context.AddString("it dung reset     - put the nearest dungeon's mechanisms, creatures and chest back");
        context.AddString("it dung test_brothers [level] - the three brothers of the swamp (no dungeon uses them yet; a fight of three, with the rite of the obelisk) 16 m ahead, level 1-4 (default 2)");
        context.AddString("it dung warrior [level] - Draugmar the Hollow Knight, the Molten Chasm's boss as the dungeon makes it (a lone guardian, the size of COAH's Stone Soldier) 16 m ahead, level 1-4 (default 2)");
        context.AddString("it dung test_wraith [level] - the Mire Wraith (no dungeon uses it yet) 14 m ahead, level 1-4 (default 2)");
        context.AddString("it dung env       - lift a dungeon fog that stayed over the world");
    }

    /// <summary>
    /// The prefabs are registered after each ZNetScene.Awake, once the game's own prefabs exist.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class RegisterPatch
    {
        /// <summary>
        /// When the named other mod patches the same method, this postfix runs after its patches.
        /// </summary>
        [HarmonyAfter("othermodder.coah")]
        private static void Postfix(ZNetScene __instance)
        {
            // A registration error is logged rather than thrown, so it cannot break the rest of
            // the scene's Awake.
            try
            {
                Prefabs.Register(__instance);
            }
            catch (Exception ex)
            {
                Host.Log.LogError("IT dungeons: registration failed: " + ex);
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class UnregisterPatch
    {
        /// <summary>
        /// Prefabs are released before the scene tears itself down.
        /// </summary>
        private static void Prefix() => Prefabs.Release();
    }

    /// <summary>
    /// The cog is added and trophies are checked here, as they are after CopyOtherDB below.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDbAwakePatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            Items.AddCog(__instance);
            Trophies.Verify(ZNetScene.instance, __instance, true);
        }
    }

    /// <summary>
    /// The database can also be filled by copying another, so the same work is repeated after that
    /// copy.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDbCopyPatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            Items.AddCog(__instance);
            Trophies.Verify(ZNetScene.instance, __instance, true);
        }
    }
}
