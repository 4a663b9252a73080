// Stand-in for the game's own prefabs (the vanilla items, pieces and creatures that assembly_valheim's scenes
// carry): the ones the mod looks up by name, built as inactive plain GameObjects for the host to put into
// ZNetScene and ObjectDB when it brings the world up.
using System.Collections.Generic;
using UnityEngine;

public static partial class VanillaPrefabs
{
    private const string Items =
        "Material:Coins,Wood,CharredCogwheel,Stone,Resin,Flint,LeatherScraps,DeerHide,Feathers,TrollHide,WolfPelt,LoxPelt,GreydwarfEye,BoneFragments,"
        + "Thistle,YggdrasilWood,ElderBark,Ooze,Needle,Entrails,Bloodbag,SurtlingCore,Sap,Obsidian,Crystal,Blackwood,Softtissue,RoyalJelly,"
        + "Grausten,CelestialFeather,BlackMarble,FineWood,RoundLog,Copper,Tin,Bronze,Iron,Silver,BlackMetal,FlametalNew,Flametal,Coal,IronScrap,"
        + "CopperOre,TinOre,IronOre,SilverOre,BlackMetalScrap,BronzeNails,IronNails,LinenThread,Flax,Barley,Guck,GuckSack,WolfHairBundle,"
        + "ScaleHide,Chitin,Carapace,Mandible,Eitr,Ectoplasm,AncientSeed,Chain,CryptKey,Wishbone,DragonTear,Amber,AmberPearl,Ruby,"
        + "SilverNecklace,FishingBait,FishingBaitOcean,CarrotSeeds,TurnipSeeds,OnionSeeds,JuteRed,JuteBlue,Tar,Charcoal,Candle_resin,BarleyFlour,"
        + "Bilebag,Bell,DragonEgg,WitheredBone,Fish1,Fish2,Fish3,Fish5,Fish6,Fish7,Fish8,Fish9,Fish11,Fish12;"
        + "Material:UndeadBjornRibcage,BjornHide,Root,WolfFang,AskHide,CharredBone,BeechSeeds,FreezeGland;"
        + "Trophy:TrophyDeer,TrophyBoar,TrophyNeck,TrophyGreydwarf,TrophyGreydwarfBrute,TrophyGreydwarfShaman,TrophyTroll,TrophySkeleton,"
        + "TrophySkeletonHildir,TrophyDraugr,TrophyDraugrElite,TrophyWraith,TrophyAbomination,TrophyLeech,TrophyBlob,TrophySerpent,TrophyWolf,"
        + "TrophyFenring,TrophyHatchling,TrophyLox,TrophyDeathsquito,TrophyGoblin,TrophyGoblinBrute,TrophyGoblinShaman,TrophyBonemass,"
        + "TrophyEikthyr,TrophyTheElder,TrophyDragonQueen,TrophyGoblinKing,TrophySeeker,TrophySeekerBrute,TrophyTick,TrophyGjall,TrophyDvergr,"
        + "TrophyAsksvin,TrophyBjornUndead,TrophyBjorn,TrophyUlv,TrophyCultist,TrophyMorgen,TrophyCharredMelee,TrophyFallenValkyrie,TrophyVolture,TrophyStoneGolem;"
        + "Consumable:MeadHealthMinor,MeadHealthMedium,MeadStaminaMinor,MeadStaminaMedium,MeadPoisonResist,MeadFrostResist,Raspberry,Blueberries,Vineberry,"
        + "Cloudberry,Mushroom,MushroomYellow,MushroomMagecap,Honey,Carrot,Turnip,Onion,RawMeat,CookedMeat,DeerMeat,CookedDeerMeat,NeckTail,"
        + "FishCooked,FishRaw,FishWraps,SerpentStew,CarrotSoup,TurnipStew,Sausages,QueensJam,LoxPie,HoneyGlazedChicken,HareMeat,Bread,"
        + "BloodPudding,Eyescream,BarleyWine,Dandelion;"
        + "Consumable:BoarJerky,MinceMeatSauce,DeerStew,ShocklateSmoothie,BlackSoup,WolfJerky,WolfMeatSkewer,MeatPlatter,MisthareSupreme,Salad,MushroomOmelette,FishAndBread,MagicallyStuffedShroom,YggdrasilPorridge,SeekerAspic,FierySvinstew,MashedMeat,PiquantPie,SpicyMarmalade,ScorchingMedley,RoastedCrustPie,SizzlingBerryBroth,SparklingShroomshake,MarinatedGreens,CookedSealBlubber,CookedMooseMeat,KaleChips,BakedPoteitr,OatMilk,Lingondricka,SmokedMooseMeat,SmokedFish,MeatballsMashedPoteitr,MooseKebab,FishSoup,SealSoup,OatmealLingonberryJam,Pancakes,OvenPancake,MeadTasty,MeadSwimmer,MeadTrollPheromones,MeadStrength,MeadHasty,MeadBzerker,MeadTamer,MeadBugRepellent,MeadLightfoot,MeadStaminaLingering,MeadHealthMajor,MeadEitrMinor,MeadEitrLingering,MeadHealthLingering;"
        + "OneHandedWeapon:SwordBronze,SwordIron,SwordSilver,SwordBlackmetal,SwordDyrnwyn,SwordNiedhoggLightning,AxeStone,AxeFlint,AxeBronze,"
        + "AxeIron,AxeBlackMetal,AxeBerzerkr,MaceBronze,MaceIron,MaceSilver,MaceEldner,Club,KnifeFlint,KnifeCopper,KnifeChitin,KnifeBlackMetal,"
        + "SpearFlint,SpearBronze,SpearElderbark,SpearChitin,SpearWolfFang,StaffIceShards,StaffFireball,FistBjornClaw,Torch,"
        + "Serpent_attack,Greyling_attack,Moose_attack,skeleton_sword,skeleton_mace;"
        + "TwoHandedWeapon:AtgeirBronze,AtgeirIron,AtgeirBlackmetal,Battleaxe,SledgeStagbreaker,SledgeIron,THSwordKrom,PickaxeAntler,PickaxeBronze,PickaxeIron;"
        + "Bow:Bow,BowFineWood,BowHuntsman,BowDraugrFang,CrossbowArbalest,hatchling_spit_cold;"
        + "Ammo:ArrowWood,ArrowFlint,ArrowBronze,ArrowIron,ArrowFire,ArrowPoison,ArrowSilver,ArrowObsidian,ArrowNeedle,BoltBone,BoltIron,TurretBolt;"
        + "Shield:ShieldWood,ShieldWoodTower,ShieldBronzeBuckler,ShieldBanded,ShieldIronBuckler,ShieldSilver,ShieldBlackmetal;"
        + "Helmet:HelmetLeather,HelmetBronze,HelmetIron,HelmetDrake,HelmetPadded,HelmetMage,HelmetCarapace,HelmetBerserkerHood,HelmetPointyHat,"
        + "HelmetDverger,HelmetTrollLeather,HelmetRoot,HelmetFenring,HelmetMage_Ashlands,HelmetAshlandsMediumHood,HelmetYule;"
        + "Chest:ArmorRagsChest,ArmorLeatherChest,ArmorTrollLeatherChest,ArmorBronzeChest,ArmorIronChest,ArmorWolfChest,ArmorPaddedCuirass,"
        + "ArmorMageChest,ArmorCarapaceChest,ArmorBerserkerChest,ArmorMageChest_Ashlands,ArmorAshlandsMediumChest,ArmorRootChest,ArmorFenringChest;"
        + "Legs:ArmorRagsLegs,ArmorLeatherLegs,ArmorTrollLeatherLegs,ArmorBronzeLegs,ArmorIronLegs,ArmorWolfLegs,ArmorPaddedGreaves,ArmorMageLegs,"
        + "ArmorCarapaceLegs,ArmorBerserkerLegs,ArmorMageLegs_Ashlands,ArmorAshlandsMediumlegs,ArmorRootLegs,ArmorFenringLegs;"
        + "Shoulder:CapeDeerHide,CapeTrollHide,CapeWolf,CapeLox,CapeLinen,CapeFeather,CapeAsksvin,CapeAsh;"
        + "Tool:Hammer,Hoe,Cultivator,FishingRod,Tankard,Saddle,SaddleLox,SaddleAsksvin;"
        + "Material:Wisp,Catapult_ammo;"
        + "Material:SerpentMeat,BoneMawSerpentMeat,WolfMeat,ChickenEgg;Consumable:SerpentMeatCooked,CookedLoxMeat;"
        + "Material:GoblinTotem;"
        + "Utility:BeltStrength,Demister";
    private const string Pieces =
        "piece_workbench,forge,piece_stonecutter,piece_artisanstation,blackforge,piece_magetable,piece_preptable,piece_cauldron,"
        + "piece_chest_wood,piece_chest,piece_chest_private,piece_chest_blackmetal,TreasureChest_forestcrypt,CargoCrate,barrel,barrell,"
        + "wood_floor,wood_wall_half,wood_wall_quarter,woodwall,wood_door,wood_stair,wood_beam,wood_pole,stone_wall_1x1,stone_wall_2x1,"
        + "stone_wall_4x2,stone_floor_2x2,stone_pillar,iron_wall_1x1,blackmarble_1x1,StoneKit_int_floor_2x2,portal_wood,portal,sign,itemstand,"
        + "itemstandh,bonfire,fire_pit,hearth,piece_bed02,bed,piece_banner01,piece_dvergr_lantern,piece_wisplure,smelter,charcoal_kiln,"
        + "blastfurnace,piece_beehive,piece_spinningwheel,windmill,piece_groundtorch,piece_walltorch,guard_stone,piece_bench01,piece_chair,"
        + "piece_table,piece_throne01,sapling_carrot,sapling_turnip,sapling_onion,Bush01,RaspberryBush,BlueberryBush,Pickable_Mushroom,"
        + "piece_oven,cauldron_ext1_spice,cauldron_ext3_butchertable,cauldron_ext5_mortarandpestle,Pickable_Carrot,Pickable_Mushroom_yellow,Beech_small1,Beech_small2,Beech_Sapling,wood_pole_log,wood_roof,darkwood_beam,"
        + "Pickable_SeedCarrot,Pickable_SeedTurnip,TreasureChest_meadows,TreasureChest_meadows_combat,TreasureChest_blackforest,"
        + "TreasureChest_swamp,TreasureChest_mountains,TreasureChest_plains_stone,TreasureChest_trollcave,iron_grate,piece_TrainingDummy,"
        + "piece_trap_troll,BatteringRam,piece_chair03,piece_bathtub,piece_moose_throne,piece_chest_barrel";
    private const string Creatures =
        "Monster:Boar,Deer,Neck,Greyling,Greydwarf,Greydwarf_Elite,Greydwarf_Shaman,Troll,Skeleton,Skeleton_Poison,Skeleton_NoArcher,"
        + "Skeleton_Hildir,Draugr,Draugr_Elite,Draugr_Ranged,Ghost,Wraith,Abomination,Leech,Blob,BlobElite,BlobTar,BlobLava,Serpent,"
        + "BonemawSerpent,Wolf,Fenring,Fenring_Cultist,Fenring_Cultist_Hildir,Ulv,StoneGolem,Hatchling,Lox,Deathsquito,Goblin,GoblinBrute,"
        + "GoblinShaman,GoblinBrute_Hildir,GoblinShaman_Hildir,Seeker,SeekerBrute,Tick,Gjall,Dverger,DvergerMage,DvergerMageFire,DvergerMageSupport,"
        + "Hare,Hen,Asksvin,Morgen,Charred_Melee,Charred_Archer,Charred_Mage,FallenValkyrie,Volture,Wisp,LuredWisp,Eikthyr,gd_king,"
        + "Bonemass,Dragon,GoblinKing,SeekerQueen,Fader,Leviathan,JotunWarrior,Moose;"
        + "Monster:Bat;"
        + "Trader:Haldor,Hildir,BogWitch;"
        + "Player:Player";
    private const string Others =
        "Raft,Karve,VikingShip,VikingShip_Ashlands,Cart,Spawner_DraugrPile,Spawner_CharredStone_Elite,BonePileSpawner,GrapplingPoint,"
        + "staff_iceshard_projectile,projectile_spikes_frozenking,BonemawSerpent_projectile,dragon_ice_projectile,bow_projectile_bronze,"
        + "projectile_chitinharpoon,DvergerStaffFire_fire_aoe,bonemass_aoe,FishingRodFloat,caverock_ice_stalagtite_falling,Player_ragdoll,"
        + "deer_ragdoll,blood_decal,blood_Decal,fx_forge_hammer,fx_BonemawSerpent_poisonbreath,fx_chainlightning_spread,"
        + "fx_footstep_grass_land,vfx_swamp_mist,vfx_SawDust,vfx_FireAddFuel,vfx_BloodHit,sfx_gui_button,sfx_gui_mouse_over,Serpent_taunt,"
        + "fx_DvergerMage_Nova_ring,fx_Torch_Basic,fx_aspect_death,fx_boar_pet,fx_creature_tamed,fx_Potion_fireresist,fx_Potion_frostresist,"
        + "vfx_Potion_eitr_minor,vfx_Potion_health_medium,vfx_Potion_stamina_medium,vfx_Poison,vfx_ocean_clouds,skeleton_ribcage,mud_road,"
        + "staff_fireball_projectile,Spawner_GreydwarfNest,Spawner_Skeleton,dungeon_sunkencrypt_irongate,IceBlocker,Catapult,"
        + "Bush01_heath,shrub_2,shrub_2_heath,Bush02_en,AshlandsBush1,Beech1,Birch1,Birch1_aut,Pinetree_01,FirTree,FirTree_small,FirTree_small_dead,YggaShoot_small1,AshlandsTree4"
        + ",fx_JotunWitch_LightningBolt_Charge,fx_Adrenaline1,vfx_Firework_Rocket,fx_fenring_frost_hand,_ZoneCtrl";

    // The trees among the others: wild trees, as the game's have a TreeBase.
    private static readonly HashSet<string> Trees = new HashSet<string> { "Beech1", "Birch1", "Birch1_aut", "Pinetree_01", "FirTree", "FirTree_small", "FirTree_small_dead", "YggaShoot_small1", "AshlandsTree4" };

    private static Sprite s_icon;
    private static readonly Dictionary<string, GameObject> s_items = new Dictionary<string, GameObject>();

    public static List<GameObject> Build()
    {
        var list = new List<GameObject>();
        foreach (string group in Items.Split(';'))
        {
            string[] kv = group.Split(':');
            var type = (ItemDrop.ItemData.ItemType)System.Enum.Parse(typeof(ItemDrop.ItemData.ItemType), kv[0]);
            foreach (string name in kv[1].Split(',')) list.Add(MakeItem(name, type));
        }
        // The thistle glows: a particle system with its material.
        var glow = new GameObject("glow", typeof(ParticleSystem));
        glow.transform.SetParent(list.Find(g => g.name == "Thistle").transform, false);
        glow.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit"));
        foreach (string name in Pieces.Split(',')) list.Add(MakePiece(name));
        foreach (string group in Creatures.Split(';'))
        {
            string[] kv = group.Split(':');
            foreach (string name in kv[1].Split(',')) list.Add(MakeCreature(name, kv[0]));
        }
        foreach (string name in Others.Split(','))
        {
            GameObject go = Make(name);
            if (name == "Raft" || name == "Karve" || name.StartsWith("VikingShip"))
            {
                go.AddComponent<Ship>().m_floatCollider = go.AddComponent<BoxCollider>();
                Hull(go, name);
                go.AddComponent<WearNTear>();
                go.AddComponent<Piece>().m_name = "$ship_" + name.ToLowerInvariant();
                var ctl = go.AddComponent<ShipControlls>();
                ctl.m_ship = go.GetComponent<Ship>();
                go.GetComponent<Ship>().m_shipControlls = ctl;
                if (name != "Raft") Storage(go);
            }
            else if (name == "Cart") { go.AddComponent<Rigidbody>(); go.AddComponent<Vagon>(); go.AddComponent<Piece>().m_name = "$tool_cart"; go.AddComponent<WearNTear>(); }
            else if (name.Contains("projectile")) go.AddComponent<Projectile>();
            else if (name.Contains("_aoe")) go.AddComponent<Aoe>();
            else if (name.StartsWith("Spawner_") || name == "BonePileSpawner") { go.AddComponent<SpawnArea>(); go.AddComponent<Destructible>(); }
            else if (name == "vfx_ocean_clouds" || name == "vfx_swamp_mist") Mist(go, name == "vfx_ocean_clouds" ? "swamp_mist" : "mist");
            else if (name == "dungeon_sunkencrypt_irongate") go.AddComponent<Door>().m_name = "$piece_dungeon_sunkencrypt_irongate";
            else if (name == "IceBlocker") go.AddComponent<Destructible>();
            else if (name == "_ZoneCtrl") go.AddComponent<SpawnSystem>();
            else if (name == "Catapult")
            {
                // The throwing arm turns on its pivot; the ball lies at its far end.
                var arm = new GameObject("Arm").transform;
                arm.SetParent(go.transform, false);
                arm.localPosition = new Vector3(0f, 1.5f, 0f);
                var cup = new GameObject("ItemPoint").transform;
                cup.SetParent(arm, false);
                cup.localPosition = new Vector3(0f, 0f, -3f);
            }
            else if (Trees.Contains(name)) go.AddComponent<TreeBase>();
            QuestBodies(go, name);
            list.Add(go);
        }
        SeaDen(list);
        DrownedBodies(list);
        DungeonDonors(list);
        DressBench(list);
        StartPrefabs(list);
        GameBodies.Dress(list);
        foreach (GameObject go in list) DressRoots(go);
        RodFloat(list);
        return list;
    }

    private static GameObject s_holder;

    private static GameObject Make(string name)
    {
        // Prefabs are active objects under an inactive holder, as assets are: they never wake, their copies do.
        if (s_holder == null) { s_holder = new GameObject("_VanillaPrefabs"); s_holder.SetActive(false); Object.DontDestroyOnLoad(s_holder); }
        var go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        go.AddComponent<ZNetView>();
        return go;
    }

    private static Sprite Icon()
    {
        // Every item and piece shares this one blank 1x1 sprite as its icon, whereas the game
        // gives each item and piece its own icon.
        if (s_icon == null) s_icon = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        return s_icon;
    }

    private static GameObject MakeItem(string name, ItemDrop.ItemData.ItemType type)
    {
        GameObject go = Make(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_description = s.m_name + "_description";
        s.m_itemType = type;
        s.m_icons = new[] { Icon() };
        if (type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs) ArmorItem(go);
        bool stacks = type == ItemDrop.ItemData.ItemType.Material || type == ItemDrop.ItemData.ItemType.Consumable || type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.Trophy;
        s.m_maxStackSize = name == "Coins" ? 999 : type == ItemDrop.ItemData.ItemType.Trophy ? 20 : type == ItemDrop.ItemData.ItemType.Ammo ? 100 : stacks ? 50 : 1;
        s.m_weight = name == "Coins" ? 0f : stacks ? 0.5f : 1f;
        s.m_teleportable = !(name.EndsWith("Ore") || name == "Copper" || name == "Tin" || name == "Bronze" || name == "Iron" || name == "Silver" || name == "BlackMetal" || name == "FlametalNew" || name == "DragonEgg");
        s.m_value = name == "Amber" ? 5 : name == "AmberPearl" ? 10 : name == "Ruby" ? 20 : name == "SilverNecklace" ? 30 : 0;
        s.m_maxQuality = stacks ? 1 : 4;
        s.m_useDurability = !stacks && type != ItemDrop.ItemData.ItemType.Utility;
        bool weapon = type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.Bow;
        // Every weapon gets the same 20 slash damage, unlike the game, where damage type and
        // amount vary by weapon; the club, for example, deals blunt damage and bows pierce.
        if (weapon) { s.m_damages.m_slash = 20f; s.m_attack.m_attackType = type == ItemDrop.ItemData.ItemType.Bow ? Attack.AttackType.Projectile : Attack.AttackType.Horizontal; }
        // All helmets, chests, legs and capes get a flat 4 armour, unlike the game, where armour
        // differs from piece to piece.
        if (type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder) s.m_armor = 4f;
        if (type == ItemDrop.ItemData.ItemType.Consumable) FoodBody(go);
        // Every consumable gets the same 20 health, 20 stamina and 1200-second duration, unlike
        // the game, where each food has its own values.
        if (type == ItemDrop.ItemData.ItemType.Consumable) { s.m_food = 20f; s.m_foodStamina = 20f; s.m_foodBurnTime = 1200f; }
        if (type == ItemDrop.ItemData.ItemType.Ammo) s.m_ammoType = name.StartsWith("Bolt") ? "$ammo_bolts" : "$ammo_arrows";
        if (name == "Bow" || name.StartsWith("BowF") || name.StartsWith("BowH") || name.StartsWith("BowD")) { s.m_ammoType = "$ammo_arrows"; s.m_skillType = Skills.SkillType.Bows; }
        if (name == "Hammer" || name == "Hoe" || name == "Cultivator") s.m_buildPieces = go.AddComponent<PieceTable>();
        drop.m_itemData.m_durability = s.m_maxDurability;
        drop.m_itemData.m_dropPrefab = go;
        s_items[name] = go;
        return go;
    }

    private static GameObject MakePiece(string name)
    {
        GameObject go = Make(name);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_" + name.ToLowerInvariant().Replace("piece_", "");
        piece.m_icon = Icon();
        go.AddComponent<WearNTear>();
        // A built piece is solid: a one-metre box on the piece layer.
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<BoxCollider>().center = Vector3.up * 0.5f;
        // Every chest, barrel and crate gets the same 5-by-2 grid, unlike the game, where the
        // reinforced chest is larger than the wooden one.
        if (name.Contains("chest") || name.Contains("Chest") || name == "CargoCrate" || name.StartsWith("barrel")) { Container c = go.AddComponent<Container>(); c.m_name = piece.m_name; c.m_width = 5; c.m_height = 2; }
        else if (name == "piece_workbench" || name == "forge" || name == "piece_stonecutter" || name == "piece_artisanstation" || name == "blackforge" || name == "piece_magetable" || name == "piece_preptable" || name == "piece_cauldron")
            go.AddComponent<CraftingStation>().m_name = name == "piece_workbench" ? "$piece_workbench" : piece.m_name;
        else if (name == "bonfire" || name == "fire_pit" || name == "hearth" || name.Contains("torch")) go.AddComponent<Fireplace>().m_name = piece.m_name;
        else if (name == "smelter" || name == "charcoal_kiln" || name == "blastfurnace" || name == "windmill" || name == "piece_spinningwheel") go.AddComponent<Smelter>().m_name = piece.m_name;
        else if (name == "piece_beehive") go.AddComponent<Beehive>().m_name = piece.m_name;
        else if (name.StartsWith("itemstand")) go.AddComponent<ItemStand>().m_name = piece.m_name;
        else if (name == "wood_door") go.AddComponent<Door>().m_name = piece.m_name;
        else if (name.StartsWith("sapling_")) go.AddComponent<Plant>().m_name = piece.m_name;
        else if (name == "guard_stone") go.AddComponent<PrivateArea>();
        else if (name == "piece_TrainingDummy") { go.AddComponent<Character>().m_faction = Character.Faction.TrainingDummy; go.AddComponent<Rigidbody>().isKinematic = true; } // a fixed piece
        else if (name.StartsWith("Bush") || name.EndsWith("Bush") || name.StartsWith("Pickable_")) go.AddComponent<Pickable>().m_overrideName = piece.m_name;
        else if (name == "piece_chair" || name == "piece_chair03" || name == "piece_bathtub" || name == "piece_bench01" || name == "piece_throne01" || name == "piece_moose_throne") go.AddComponent<Chair>().m_name = piece.m_name;
        return go;
    }

    private static GameObject MakeCreature(string name, string kind)
    {
        GameObject go = Make(name);
        if (kind == "Player")
        {
            Player p = go.AddComponent<Player>();
            p.m_name = "Human";
            go.AddComponent<Skills>();
            go.AddComponent<VisEquipment>();
            PlayerBody(go);
            ArmorBody(go);
            return go;
        }
        if (kind == "Trader")
        {
            Trader t = go.AddComponent<Trader>();
            t.m_name = "$npc_" + name.ToLowerInvariant();
            return go;
        }
        Humanoid h = go.AddComponent<Humanoid>();
        h.m_name = "$enemy_" + name.ToLowerInvariant();
        // Only two health values are used here. In the game, Eikthyr alone has 500, the later
        // bosses have far more, and ordinary creatures differ widely from one another.
        h.m_health = name == "Eikthyr" || name == "gd_king" || name == "Bonemass" || name == "Dragon" || name == "GoblinKing" || name == "SeekerQueen" || name == "Fader" ? 500f : 50f;
        h.m_boss = h.m_health >= 500f;
        h.m_faction = name == "Boar" || name == "Deer" || name == "Hare" || name == "Hen" || name == "Lox" || name == "Asksvin" ? Character.Faction.AnimalsVeg
            : name.StartsWith("Skeleton") || name.StartsWith("Draugr") || name == "Ghost" || name == "Wraith" || name.StartsWith("Blob") || name == "Leech" || name == "Abomination" || name.StartsWith("Charred") ? Character.Faction.Undead
            : name.StartsWith("Goblin") ? Character.Faction.PlainsMonsters
            : name == "Wolf" || name.StartsWith("Fenring") || name == "Ulv" || name == "StoneGolem" || name == "Hatchling" ? Character.Faction.MountainMonsters
            : name.StartsWith("Dverger") ? Character.Faction.Dverger
            : name.StartsWith("Seeker") || name == "Tick" || name == "Gjall" ? Character.Faction.MistlandsMonsters
            : name == "Serpent" || name == "BonemawSerpent" || name == "Leviathan" ? Character.Faction.SeaMonsters
            : h.m_boss ? Character.Faction.Boss : Character.Faction.ForestMonsters;
        // The tameable boar, lox and asksvin think as monsters do (MonsterAI: follow, eat); the other animals flee.
        if (h.m_faction == Character.Faction.AnimalsVeg && name != "Boar" && name != "Lox" && name != "Asksvin") go.AddComponent<AnimalAI>();
        else
        {
            var brain = go.AddComponent<MonsterAI>();
            // What the tameable beasts eat, as in the game.
            foreach (string food in name == "Lox" ? new[] { "Cloudberry", "Barley", "Flax" } : name == "Asksvin" ? new[] { "Vineberry" } : name == "Boar" ? new[] { "Raspberry", "Blueberries", "Carrot" } : name == "Wolf" ? new[] { "RawMeat", "DeerMeat" } : new string[0])
                if (s_items.TryGetValue(food, out GameObject eaten)) brain.m_consumeItems.Add(eaten.GetComponent<ItemDrop>());
            var claw = new ItemDrop.ItemData();
            claw.m_shared.m_name = name.ToLowerInvariant() + "_attack";
            claw.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            claw.m_shared.m_damages.m_blunt = h.m_boss ? 40f : 10f;
            claw.m_shared.m_attack.m_attackStamina = 0f;
            h.m_unarmedWeapon = claw;
            if (s_items.TryGetValue(name + "_attack", out GameObject attack)) h.m_defaultItems = new[] { attack };
        }
        go.AddComponent<CharacterDrop>();
        go.AddComponent<VisEquipment>();
        if (name == "Leviathan") go.AddComponent<Leviathan>();
        // The moose's model: an animated Visual holding its spine, neck and head bones.
        if (name == "Moose") { Transform bone = new GameObject("Visual").AddComponent<Animator>().transform; bone.SetParent(go.transform, false); foreach (string b in "DEF-spine.006,DEF-neck.001,DEF-neck.004,DEF-head".Split(',')) { var t = new GameObject(b).transform; t.SetParent(bone, false); bone = t; } }
        // Tameable as in the game: boars, wolves, lox and asksvin; the two last carry a saddle child (shown once saddled).
        if (name == "Lox" || name == "Asksvin" || name == "Boar" || name == "Wolf")
        {
            go.AddComponent<Tameable>();
            // Their body, a capsule on the character layer as every creature's (GameBodies.Body), sized to the beast.
            GameBodies.Body(go);
            var body = go.GetComponent<CapsuleCollider>();
            body.radius = name == "Lox" ? 1.2f : 0.5f;
            body.center = Vector3.up * body.radius * 1.5f;
        }
        QuestBodies(go, name);
        if (name == "Lox" || name == "Asksvin") { var seat = new GameObject("Saddle"); seat.transform.SetParent(go.transform, false); go.GetComponent<Tameable>().m_saddle = seat.AddComponent<Sadle>(); seat.SetActive(false); }
        return go;
    }
}
