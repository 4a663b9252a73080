/*
 * Builds and checks a fixed in-memory table of cargo rewards. Each entry pairs a trader id and a
 * treasure id with an item prefab name and an amount. Initialize empties the shared static Rewards
 * list and refills it through the private Add helper, then logs the count against an expected
 * total of 910. Validate later walks the same list, reporting repeated trader/treasure keys and
 * prefab names that ObjectDB cannot resolve. The list is the only shared state, so Initialize has
 * to run before Validate, and Validate gives useful prefab results only once ObjectDB.instance
 * exists.
 */
using System.Collections.Generic;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// Static, so the table lives for the whole process and callers reach it without an instance.
    /// All state sits in the single Rewards field, so there is nothing to construct or dispose.
    /// </summary>
    public static class RewardRegistry
    {
        /// <summary>
        /// This list is read by Validate and by any other code holding the reference. readonly
        /// fixes only the reference: any caller can still clear, append to or reorder the contents,
        /// which is exactly what Initialize does. The list starts empty, so reading it before
        /// Initialize yields zero entries. Entries keep insertion order, so the table below also
        /// fixes the iteration order.
        /// </summary>
        public static readonly List<RewardDefinition> Rewards = new();

        /// <summary>
        /// Rebuilds the whole table from literals, in blocks of 13 calls that share one treasure
        /// id. The treasure id's prefix names one trader, such as rudy_ for rudy_warg or zenek_ for
        /// spalony_zenek, and that trader never appears in its own blocks. Each of the 14 traders
        /// therefore owns five blocks, and the other 13 traders are the recipients in each. That
        /// gives 14 × 5 = 70 blocks and 70 × 13 = 910 calls, the figure in the closing log line.
        /// </summary>
        public static void Initialize()
        {
            // Clearing first makes the method repeatable. Without it, a second call would append
            // another 910 entries, the log would read 1820/910, and Validate would warn about 910
            // duplicate routes.
            Rewards.Clear();

            // This is midka's first block, so midka is absent and the 13 other traders get one
            // route each. Rewards follow the block's position among its owner's five blocks. For
            // example, grimvald gets SurtlingCore 3 in every first block that lists him. troldad's
            // row is the exception: it is a value shared with midka, described at
            // troldad_corewood.
            Add("troldad", "midka_field_medicine", "MeadHealthMinor", 2);
            Add("grimvald", "midka_field_medicine", "SurtlingCore", 3);
            Add("rudy_warg", "midka_field_medicine", "GreydwarfEye", 15);
            Add("mokra_dzika", "midka_field_medicine", "Entrails", 8);
            Add("garvinia", "midka_field_medicine", "Bloodbag", 7);
            Add("hrothgar", "midka_field_medicine", "Obsidian", 12);
            Add("ylva_frost", "midka_field_medicine", "FreezeGland", 6);
            Add("bjarki_goldtooth", "midka_field_medicine", "Needle", 8);
            Add("ragnar_turnipson", "midka_field_medicine", "LoxPelt", 6);
            Add("cmok", "midka_field_medicine", "RoyalJelly", 6);
            Add("grelka", "midka_field_medicine", "Sap", 8);
            Add("spalony_zenek", "midka_field_medicine", "Grausten", 12);
            Add("skjold_cinderborn", "midka_field_medicine", "Blackwood", 10);

            // Second-position block. Amounts differ per recipient even for one item:
            // bjarki_goldtooth gets Feathers 15 while grimvald gets Feathers 12. troldad's
            // GreydwarfEye 12 is the midka/troldad value for this position, and midka receives the
            // same in troldad_troll_hides.
            Add("troldad", "midka_healing_honey", "GreydwarfEye", 12);
            Add("grimvald", "midka_healing_honey", "Feathers", 12);
            Add("rudy_warg", "midka_healing_honey", "RoundLog", 12);
            Add("mokra_dzika", "midka_healing_honey", "Ooze", 7);
            Add("garvinia", "midka_healing_honey", "Thistle", 10);
            Add("hrothgar", "midka_healing_honey", "WolfPelt", 6);
            Add("ylva_frost", "midka_healing_honey", "Crystal", 6);
            Add("bjarki_goldtooth", "midka_healing_honey", "Feathers", 15);
            Add("ragnar_turnipson", "midka_healing_honey", "Cloudberry", 12);
            Add("cmok", "midka_healing_honey", "YggdrasilWood", 10);
            Add("grelka", "midka_healing_honey", "BlackMarble", 10);
            Add("spalony_zenek", "midka_healing_honey", "CelestialFeather", 5);
            Add("skjold_cinderborn", "midka_healing_honey", "ProustitePowder", 4);

            // Third-position block. It holds both ends of the amount range used anywhere in the
            // table: hrothgar's MeadStaminaMedium 1 and grimvald's Resin 20. Every amount in the
            // table lies between 1 and 20.
            Add("troldad", "midka_bandages", "Feathers", 10);
            Add("grimvald", "midka_bandages", "Resin", 20);
            Add("rudy_warg", "midka_bandages", "SurtlingCore", 3);
            Add("mokra_dzika", "midka_bandages", "ElderBark", 10);
            Add("garvinia", "midka_bandages", "Entrails", 8);
            Add("hrothgar", "midka_bandages", "MeadStaminaMedium", 1);
            Add("ylva_frost", "midka_bandages", "Obsidian", 12);
            Add("bjarki_goldtooth", "midka_bandages", "Barley", 10);
            Add("ragnar_turnipson", "midka_bandages", "Needle", 8);
            Add("cmok", "midka_bandages", "Softtissue", 4);
            Add("grelka", "midka_bandages", "RoyalJelly", 6);
            Add("spalony_zenek", "midka_bandages", "LoxPelt", 8);
            Add("skjold_cinderborn", "midka_bandages", "Grausten", 12);

            // Fourth-position block. troldad's Resin 15 here is the midka/troldad value for this
            // position, while in first-position blocks troldad gets GreydwarfEye 12. A trader's
            // reward therefore changes with block position as well as with the owner.
            Add("troldad", "midka_dried_herbs", "Resin", 15);
            Add("grimvald", "midka_dried_herbs", "GreydwarfEye", 15);
            Add("rudy_warg", "midka_dried_herbs", "Feathers", 12);
            Add("mokra_dzika", "midka_dried_herbs", "Bloodbag", 7);
            Add("garvinia", "midka_dried_herbs", "Ooze", 7);
            Add("hrothgar", "midka_dried_herbs", "FreezeGland", 6);
            Add("ylva_frost", "midka_dried_herbs", "WolfPelt", 6);
            Add("bjarki_goldtooth", "midka_dried_herbs", "LoxPelt", 6);
            Add("ragnar_turnipson", "midka_dried_herbs", "Feathers", 15);
            Add("cmok", "midka_dried_herbs", "Sap", 8);
            Add("grelka", "midka_dried_herbs", "YggdrasilWood", 10);
            Add("spalony_zenek", "midka_dried_herbs", "Blackwood", 10);
            Add("skjold_cinderborn", "midka_dried_herbs", "CelestialFeather", 5);

            // Fifth and last midka block. ylva_frost's MeadStaminaMedium 1 is the reward
            // ylva_frost gets in every fifth block that lists that trader, including
            // hrothgar_wolf_pelts. hrothgar gets the same in ylva_crystal.
            Add("troldad", "midka_medical_resin", "DeerHide", 8);
            Add("grimvald", "midka_medical_resin", "RoundLog", 12);
            Add("rudy_warg", "midka_medical_resin", "Resin", 20);
            Add("mokra_dzika", "midka_medical_resin", "Thistle", 10);
            Add("garvinia", "midka_medical_resin", "ElderBark", 10);
            Add("hrothgar", "midka_medical_resin", "Crystal", 6);
            Add("ylva_frost", "midka_medical_resin", "MeadStaminaMedium", 1);
            Add("bjarki_goldtooth", "midka_medical_resin", "Cloudberry", 12);
            Add("ragnar_turnipson", "midka_medical_resin", "Barley", 10);
            Add("cmok", "midka_medical_resin", "BlackMarble", 10);
            Add("grelka", "midka_medical_resin", "Softtissue", 4);
            Add("spalony_zenek", "midka_medical_resin", "ProustitePowder", 4);
            Add("skjold_cinderborn", "midka_medical_resin", "LoxPelt", 8);

            // troldad's first block repeats midka_field_medicine row for row. The only change is
            // that midka takes troldad's slot with the same MeadHealthMinor 2. This is the pairing
            // the table keeps: in an owner's k-th block its partner gets a value, and the
            // partner's own k-th block pays that same value back to the owner.
            Add("midka", "troldad_corewood", "MeadHealthMinor", 2);
            Add("grimvald", "troldad_corewood", "SurtlingCore", 3);
            Add("rudy_warg", "troldad_corewood", "GreydwarfEye", 15);
            Add("mokra_dzika", "troldad_corewood", "Entrails", 8);
            Add("garvinia", "troldad_corewood", "Bloodbag", 7);
            Add("hrothgar", "troldad_corewood", "Obsidian", 12);
            Add("ylva_frost", "troldad_corewood", "FreezeGland", 6);
            Add("bjarki_goldtooth", "troldad_corewood", "Needle", 8);
            Add("ragnar_turnipson", "troldad_corewood", "LoxPelt", 6);
            Add("cmok", "troldad_corewood", "RoyalJelly", 6);
            Add("grelka", "troldad_corewood", "Sap", 8);
            Add("spalony_zenek", "troldad_corewood", "Grausten", 12);
            Add("skjold_cinderborn", "troldad_corewood", "Blackwood", 10);

            // Same rows as midka_healing_honey, with midka taking GreydwarfEye 12. Validate checks
            // neither this symmetry nor the amounts, so editing one side of a pair leaves the
            // other side unchanged without any warning.
            Add("midka", "troldad_troll_hides", "GreydwarfEye", 12);
            Add("grimvald", "troldad_troll_hides", "Feathers", 12);
            Add("rudy_warg", "troldad_troll_hides", "RoundLog", 12);
            Add("mokra_dzika", "troldad_troll_hides", "Ooze", 7);
            Add("garvinia", "troldad_troll_hides", "Thistle", 10);
            Add("hrothgar", "troldad_troll_hides", "WolfPelt", 6);
            Add("ylva_frost", "troldad_troll_hides", "Crystal", 6);
            Add("bjarki_goldtooth", "troldad_troll_hides", "Feathers", 15);
            Add("ragnar_turnipson", "troldad_troll_hides", "Cloudberry", 12);
            Add("cmok", "troldad_troll_hides", "YggdrasilWood", 10);
            Add("grelka", "troldad_troll_hides", "BlackMarble", 10);
            Add("spalony_zenek", "troldad_troll_hides", "CelestialFeather", 5);
            Add("skjold_cinderborn", "troldad_troll_hides", "ProustitePowder", 4);

            // Same rows as midka_bandages, with midka receiving Feathers 10. midka's ordinary
            // third-position reward, seen in grimvald_amber, is DeerHide 8. This row is therefore
            // the pair value, not midka's default.
            Add("midka", "troldad_meat", "Feathers", 10);
            Add("grimvald", "troldad_meat", "Resin", 20);
            Add("rudy_warg", "troldad_meat", "SurtlingCore", 3);
            Add("mokra_dzika", "troldad_meat", "ElderBark", 10);
            Add("garvinia", "troldad_meat", "Entrails", 8);
            Add("hrothgar", "troldad_meat", "MeadStaminaMedium", 1);
            Add("ylva_frost", "troldad_meat", "Obsidian", 12);
            Add("bjarki_goldtooth", "troldad_meat", "Barley", 10);
            Add("ragnar_turnipson", "troldad_meat", "Needle", 8);
            Add("cmok", "troldad_meat", "Softtissue", 4);
            Add("grelka", "troldad_meat", "RoyalJelly", 6);
            Add("spalony_zenek", "troldad_meat", "LoxPelt", 8);
            Add("skjold_cinderborn", "troldad_meat", "Grausten", 12);

            // Mirrors midka_dried_herbs, with midka getting Resin 15. In grimvald_cores, another
            // fourth-position block, midka gets GreydwarfEye 12 instead.
            Add("midka", "troldad_wood", "Resin", 15);
            Add("grimvald", "troldad_wood", "GreydwarfEye", 15);
            Add("rudy_warg", "troldad_wood", "Feathers", 12);
            Add("mokra_dzika", "troldad_wood", "Bloodbag", 7);
            Add("garvinia", "troldad_wood", "Ooze", 7);
            Add("hrothgar", "troldad_wood", "FreezeGland", 6);
            Add("ylva_frost", "troldad_wood", "WolfPelt", 6);
            Add("bjarki_goldtooth", "troldad_wood", "LoxPelt", 6);
            Add("ragnar_turnipson", "troldad_wood", "Feathers", 15);
            Add("cmok", "troldad_wood", "Sap", 8);
            Add("grelka", "troldad_wood", "YggdrasilWood", 10);
            Add("spalony_zenek", "troldad_wood", "Blackwood", 10);
            Add("skjold_cinderborn", "troldad_wood", "CelestialFeather", 5);

            // Mirrors midka_medical_resin, with midka receiving DeerHide 8. After this block, the
            // midka and troldad blocks hold 10 × 13 = 130 of the 910 entries.
            Add("midka", "troldad_amber", "DeerHide", 8);
            Add("grimvald", "troldad_amber", "RoundLog", 12);
            Add("rudy_warg", "troldad_amber", "Resin", 20);
            Add("mokra_dzika", "troldad_amber", "Thistle", 10);
            Add("garvinia", "troldad_amber", "ElderBark", 10);
            Add("hrothgar", "troldad_amber", "Crystal", 6);
            Add("ylva_frost", "troldad_amber", "MeadStaminaMedium", 1);
            Add("bjarki_goldtooth", "troldad_amber", "Cloudberry", 12);
            Add("ragnar_turnipson", "troldad_amber", "Barley", 10);
            Add("cmok", "troldad_amber", "BlackMarble", 10);
            Add("grelka", "troldad_amber", "Softtissue", 4);
            Add("spalony_zenek", "troldad_amber", "ProustitePowder", 4);
            Add("skjold_cinderborn", "troldad_amber", "LoxPelt", 8);

            // grimvald's first block. grimvald is absent, and the partner rudy_warg gets
            // SurtlingCore 3, the value grimvald gets in other first blocks. midka and troldad are
            // not paired with this owner, so they fall back to their first-position rewards,
            // MeadHealthMinor 2 and GreydwarfEye 12.
            Add("midka", "grimvald_copper", "MeadHealthMinor", 2);
            Add("troldad", "grimvald_copper", "GreydwarfEye", 12);
            Add("rudy_warg", "grimvald_copper", "SurtlingCore", 3);
            Add("mokra_dzika", "grimvald_copper", "Entrails", 8);
            Add("garvinia", "grimvald_copper", "Bloodbag", 7);
            Add("hrothgar", "grimvald_copper", "Obsidian", 12);
            Add("ylva_frost", "grimvald_copper", "FreezeGland", 6);
            Add("bjarki_goldtooth", "grimvald_copper", "Needle", 8);
            Add("ragnar_turnipson", "grimvald_copper", "LoxPelt", 6);
            Add("cmok", "grimvald_copper", "RoyalJelly", 6);
            Add("grelka", "grimvald_copper", "Sap", 8);
            Add("spalony_zenek", "grimvald_copper", "Grausten", 12);
            Add("skjold_cinderborn", "grimvald_copper", "Blackwood", 10);

            // rudy_warg's GreydwarfEye 15 is the grimvald/rudy_warg value for the second position,
            // and it is returned to grimvald in rudy_deer_hides. midka's Feathers 10 and troldad's
            // Resin 15 are their usual second-position rewards.
            Add("midka", "grimvald_tin", "Feathers", 10);
            Add("troldad", "grimvald_tin", "Resin", 15);
            Add("rudy_warg", "grimvald_tin", "GreydwarfEye", 15);
            Add("mokra_dzika", "grimvald_tin", "Ooze", 7);
            Add("garvinia", "grimvald_tin", "Thistle", 10);
            Add("hrothgar", "grimvald_tin", "WolfPelt", 6);
            Add("ylva_frost", "grimvald_tin", "Crystal", 6);
            Add("bjarki_goldtooth", "grimvald_tin", "Feathers", 15);
            Add("ragnar_turnipson", "grimvald_tin", "Cloudberry", 12);
            Add("cmok", "grimvald_tin", "YggdrasilWood", 10);
            Add("grelka", "grimvald_tin", "BlackMarble", 10);
            Add("spalony_zenek", "grimvald_tin", "CelestialFeather", 5);
            Add("skjold_cinderborn", "grimvald_tin", "ProustitePowder", 4);

            // Third grimvald block. troldad receives MeadHealthMinor 2 here, the item and amount
            // midka gets in first blocks, so one reward can sit at different positions for
            // different traders. rudy_warg's Feathers 12 pairs with grimvald's row in rudy_honey.
            Add("midka", "grimvald_amber", "DeerHide", 8);
            Add("troldad", "grimvald_amber", "MeadHealthMinor", 2);
            Add("rudy_warg", "grimvald_amber", "Feathers", 12);
            Add("mokra_dzika", "grimvald_amber", "ElderBark", 10);
            Add("garvinia", "grimvald_amber", "Entrails", 8);
            Add("hrothgar", "grimvald_amber", "MeadStaminaMedium", 1);
            Add("ylva_frost", "grimvald_amber", "Obsidian", 12);
            Add("bjarki_goldtooth", "grimvald_amber", "Barley", 10);
            Add("ragnar_turnipson", "grimvald_amber", "Needle", 8);
            Add("cmok", "grimvald_amber", "Softtissue", 4);
            Add("grelka", "grimvald_amber", "RoyalJelly", 6);
            Add("spalony_zenek", "grimvald_amber", "LoxPelt", 8);
            Add("skjold_cinderborn", "grimvald_amber", "Grausten", 12);

            // Fourth grimvald block; rudy_warg's RoundLog 12 matches grimvald's row in
            // rudy_corewood. Validate passes each item string here unchanged to
            // ObjectDB.GetItemPrefab, so a spelling change shows up there as a missing prefab.
            Add("midka", "grimvald_cores", "GreydwarfEye", 12);
            Add("troldad", "grimvald_cores", "Feathers", 10);
            Add("rudy_warg", "grimvald_cores", "RoundLog", 12);
            Add("mokra_dzika", "grimvald_cores", "Bloodbag", 7);
            Add("garvinia", "grimvald_cores", "Ooze", 7);
            Add("hrothgar", "grimvald_cores", "FreezeGland", 6);
            Add("ylva_frost", "grimvald_cores", "WolfPelt", 6);
            Add("bjarki_goldtooth", "grimvald_cores", "LoxPelt", 6);
            Add("ragnar_turnipson", "grimvald_cores", "Feathers", 15);
            Add("cmok", "grimvald_cores", "Sap", 8);
            Add("grelka", "grimvald_cores", "YggdrasilWood", 10);
            Add("spalony_zenek", "grimvald_cores", "Blackwood", 10);
            Add("skjold_cinderborn", "grimvald_cores", "CelestialFeather", 5);

            // Fifth grimvald block. rudy_warg gets Resin 20 while midka gets Resin 15, so one
            // treasure can pay the same item at different amounts to different traders.
            // rudy_warg's row is mirrored by grimvald in rudy_rubies.
            Add("midka", "grimvald_resin", "Resin", 15);
            Add("troldad", "grimvald_resin", "DeerHide", 8);
            Add("rudy_warg", "grimvald_resin", "Resin", 20);
            Add("mokra_dzika", "grimvald_resin", "Thistle", 10);
            Add("garvinia", "grimvald_resin", "ElderBark", 10);
            Add("hrothgar", "grimvald_resin", "Crystal", 6);
            Add("ylva_frost", "grimvald_resin", "MeadStaminaMedium", 1);
            Add("bjarki_goldtooth", "grimvald_resin", "Cloudberry", 12);
            Add("ragnar_turnipson", "grimvald_resin", "Barley", 10);
            Add("cmok", "grimvald_resin", "BlackMarble", 10);
            Add("grelka", "grimvald_resin", "Softtissue", 4);
            Add("spalony_zenek", "grimvald_resin", "ProustitePowder", 4);
            Add("skjold_cinderborn", "grimvald_resin", "LoxPelt", 8);

            // rudy_warg's blocks use the rudy_ prefix while the trader id is rudy_warg; in this
            // table they are independent strings. grimvald gets SurtlingCore 3, matching
            // rudy_warg's row in grimvald_copper.
            Add("midka", "rudy_arrows", "MeadHealthMinor", 2);
            Add("troldad", "rudy_arrows", "GreydwarfEye", 12);
            Add("grimvald", "rudy_arrows", "SurtlingCore", 3);
            Add("mokra_dzika", "rudy_arrows", "Entrails", 8);
            Add("garvinia", "rudy_arrows", "Bloodbag", 7);
            Add("hrothgar", "rudy_arrows", "Obsidian", 12);
            Add("ylva_frost", "rudy_arrows", "FreezeGland", 6);
            Add("bjarki_goldtooth", "rudy_arrows", "Needle", 8);
            Add("ragnar_turnipson", "rudy_arrows", "LoxPelt", 6);
            Add("cmok", "rudy_arrows", "RoyalJelly", 6);
            Add("grelka", "rudy_arrows", "Sap", 8);
            Add("spalony_zenek", "rudy_arrows", "Grausten", 12);
            Add("skjold_cinderborn", "rudy_arrows", "Blackwood", 10);

            // grimvald's GreydwarfEye 15 pairs with rudy_warg's row in grimvald_tin. In
            // first-position blocks, troldad is paid GreydwarfEye at 12, not 15.
            Add("midka", "rudy_deer_hides", "Feathers", 10);
            Add("troldad", "rudy_deer_hides", "Resin", 15);
            Add("grimvald", "rudy_deer_hides", "GreydwarfEye", 15);
            Add("mokra_dzika", "rudy_deer_hides", "Ooze", 7);
            Add("garvinia", "rudy_deer_hides", "Thistle", 10);
            Add("hrothgar", "rudy_deer_hides", "WolfPelt", 6);
            Add("ylva_frost", "rudy_deer_hides", "Crystal", 6);
            Add("bjarki_goldtooth", "rudy_deer_hides", "Feathers", 15);
            Add("ragnar_turnipson", "rudy_deer_hides", "Cloudberry", 12);
            Add("cmok", "rudy_deer_hides", "YggdrasilWood", 10);
            Add("grelka", "rudy_deer_hides", "BlackMarble", 10);
            Add("spalony_zenek", "rudy_deer_hides", "CelestialFeather", 5);
            Add("skjold_cinderborn", "rudy_deer_hides", "ProustitePowder", 4);

            // Third rudy block. grimvald gets Feathers 12, mirroring rudy_warg in grimvald_amber.
            // ragnar_turnipson gets Needle 8, the usual third-position reward for that trader.
            Add("midka", "rudy_honey", "DeerHide", 8);
            Add("troldad", "rudy_honey", "MeadHealthMinor", 2);
            Add("grimvald", "rudy_honey", "Feathers", 12);
            Add("mokra_dzika", "rudy_honey", "ElderBark", 10);
            Add("garvinia", "rudy_honey", "Entrails", 8);
            Add("hrothgar", "rudy_honey", "MeadStaminaMedium", 1);
            Add("ylva_frost", "rudy_honey", "Obsidian", 12);
            Add("bjarki_goldtooth", "rudy_honey", "Barley", 10);
            Add("ragnar_turnipson", "rudy_honey", "Needle", 8);
            Add("cmok", "rudy_honey", "Softtissue", 4);
            Add("grelka", "rudy_honey", "RoyalJelly", 6);
            Add("spalony_zenek", "rudy_honey", "LoxPelt", 8);
            Add("skjold_cinderborn", "rudy_honey", "Grausten", 12);

            // grimvald's RoundLog 12 mirrors rudy_warg in grimvald_cores. bjarki_goldtooth gets
            // LoxPelt 6 and spalony_zenek gets Blackwood 10, their usual fourth-position rewards.
            Add("midka", "rudy_corewood", "GreydwarfEye", 12);
            Add("troldad", "rudy_corewood", "Feathers", 10);
            Add("grimvald", "rudy_corewood", "RoundLog", 12);
            Add("mokra_dzika", "rudy_corewood", "Bloodbag", 7);
            Add("garvinia", "rudy_corewood", "Ooze", 7);
            Add("hrothgar", "rudy_corewood", "FreezeGland", 6);
            Add("ylva_frost", "rudy_corewood", "WolfPelt", 6);
            Add("bjarki_goldtooth", "rudy_corewood", "LoxPelt", 6);
            Add("ragnar_turnipson", "rudy_corewood", "Feathers", 15);
            Add("cmok", "rudy_corewood", "Sap", 8);
            Add("grelka", "rudy_corewood", "YggdrasilWood", 10);
            Add("spalony_zenek", "rudy_corewood", "Blackwood", 10);
            Add("skjold_cinderborn", "rudy_corewood", "CelestialFeather", 5);

            // Last rudy block; grimvald's Resin 20 mirrors rudy_warg in grimvald_resin. With the
            // grimvald and rudy_warg blocks done, 20 blocks and 260 entries are in the list.
            Add("midka", "rudy_rubies", "Resin", 15);
            Add("troldad", "rudy_rubies", "DeerHide", 8);
            Add("grimvald", "rudy_rubies", "Resin", 20);
            Add("mokra_dzika", "rudy_rubies", "Thistle", 10);
            Add("garvinia", "rudy_rubies", "ElderBark", 10);
            Add("hrothgar", "rudy_rubies", "Crystal", 6);
            Add("ylva_frost", "rudy_rubies", "MeadStaminaMedium", 1);
            Add("bjarki_goldtooth", "rudy_rubies", "Cloudberry", 12);
            Add("ragnar_turnipson", "rudy_rubies", "Barley", 10);
            Add("cmok", "rudy_rubies", "BlackMarble", 10);
            Add("grelka", "rudy_rubies", "Softtissue", 4);
            Add("spalony_zenek", "rudy_rubies", "ProustitePowder", 4);
            Add("skjold_cinderborn", "rudy_rubies", "LoxPelt", 8);

            // mokra_dzika's first block. The partner garvinia gets Entrails 8 instead of the
            // Bloodbag 7 garvinia receives in other first blocks, and garvinia_iron pays
            // mokra_dzika the same Entrails 8. rudy_warg is back to its first-position
            // GreydwarfEye 15.
            Add("midka", "mokra_thistle", "MeadHealthMinor", 2);
            Add("troldad", "mokra_thistle", "GreydwarfEye", 12);
            Add("grimvald", "mokra_thistle", "SurtlingCore", 3);
            Add("rudy_warg", "mokra_thistle", "GreydwarfEye", 15);
            Add("garvinia", "mokra_thistle", "Entrails", 8);
            Add("hrothgar", "mokra_thistle", "Obsidian", 12);
            Add("ylva_frost", "mokra_thistle", "FreezeGland", 6);
            Add("bjarki_goldtooth", "mokra_thistle", "Needle", 8);
            Add("ragnar_turnipson", "mokra_thistle", "LoxPelt", 6);
            Add("cmok", "mokra_thistle", "RoyalJelly", 6);
            Add("grelka", "mokra_thistle", "Sap", 8);
            Add("spalony_zenek", "mokra_thistle", "Grausten", 12);
            Add("skjold_cinderborn", "mokra_thistle", "Blackwood", 10);

            // garvinia's Bloodbag 7 pairs with mokra_dzika's row in garvinia_guck. grimvald gets
            // Feathers 12 and rudy_warg gets RoundLog 12, their second-position rewards.
            Add("midka", "mokra_entrails", "Feathers", 10);
            Add("troldad", "mokra_entrails", "Resin", 15);
            Add("grimvald", "mokra_entrails", "Feathers", 12);
            Add("rudy_warg", "mokra_entrails", "RoundLog", 12);
            Add("garvinia", "mokra_entrails", "Bloodbag", 7);
            Add("hrothgar", "mokra_entrails", "WolfPelt", 6);
            Add("ylva_frost", "mokra_entrails", "Crystal", 6);
            Add("bjarki_goldtooth", "mokra_entrails", "Feathers", 15);
            Add("ragnar_turnipson", "mokra_entrails", "Cloudberry", 12);
            Add("cmok", "mokra_entrails", "YggdrasilWood", 10);
            Add("grelka", "mokra_entrails", "BlackMarble", 10);
            Add("spalony_zenek", "mokra_entrails", "CelestialFeather", 5);
            Add("skjold_cinderborn", "mokra_entrails", "ProustitePowder", 4);

            // Third mokra block; garvinia's Ooze 7 pairs with garvinia_chains. grimvald's Resin 20
            // and rudy_warg's SurtlingCore 3 are the same third-position rewards seen in
            // midka_bandages.
            Add("midka", "mokra_scrap_iron", "DeerHide", 8);
            Add("troldad", "mokra_scrap_iron", "MeadHealthMinor", 2);
            Add("grimvald", "mokra_scrap_iron", "Resin", 20);
            Add("rudy_warg", "mokra_scrap_iron", "SurtlingCore", 3);
            Add("garvinia", "mokra_scrap_iron", "Ooze", 7);
            Add("hrothgar", "mokra_scrap_iron", "MeadStaminaMedium", 1);
            Add("ylva_frost", "mokra_scrap_iron", "Obsidian", 12);
            Add("bjarki_goldtooth", "mokra_scrap_iron", "Barley", 10);
            Add("ragnar_turnipson", "mokra_scrap_iron", "Needle", 8);
            Add("cmok", "mokra_scrap_iron", "Softtissue", 4);
            Add("grelka", "mokra_scrap_iron", "RoyalJelly", 6);
            Add("spalony_zenek", "mokra_scrap_iron", "LoxPelt", 8);
            Add("skjold_cinderborn", "mokra_scrap_iron", "Grausten", 12);

            // garvinia's Thistle 10 pairs with mokra_dzika's row in garvinia_sausages. hrothgar
            // gets FreezeGland 6 here, while ylva_frost, whose first-position item is FreezeGland,
            // gets WolfPelt 6.
            Add("midka", "mokra_roots", "GreydwarfEye", 12);
            Add("troldad", "mokra_roots", "Feathers", 10);
            Add("grimvald", "mokra_roots", "GreydwarfEye", 15);
            Add("rudy_warg", "mokra_roots", "Feathers", 12);
            Add("garvinia", "mokra_roots", "Thistle", 10);
            Add("hrothgar", "mokra_roots", "FreezeGland", 6);
            Add("ylva_frost", "mokra_roots", "WolfPelt", 6);
            Add("bjarki_goldtooth", "mokra_roots", "LoxPelt", 6);
            Add("ragnar_turnipson", "mokra_roots", "Feathers", 15);
            Add("cmok", "mokra_roots", "Sap", 8);
            Add("grelka", "mokra_roots", "YggdrasilWood", 10);
            Add("spalony_zenek", "mokra_roots", "Blackwood", 10);
            Add("skjold_cinderborn", "mokra_roots", "CelestialFeather", 5);

            // Last mokra block, where garvinia's ElderBark 10 pairs with garvinia_bark. cmok gets
            // BlackMarble 10, as in every other fifth block that lists cmok except the paired
            // grelka_jelly.
            Add("midka", "mokra_bloodbags", "Resin", 15);
            Add("troldad", "mokra_bloodbags", "DeerHide", 8);
            Add("grimvald", "mokra_bloodbags", "RoundLog", 12);
            Add("rudy_warg", "mokra_bloodbags", "Resin", 20);
            Add("garvinia", "mokra_bloodbags", "ElderBark", 10);
            Add("hrothgar", "mokra_bloodbags", "Crystal", 6);
            Add("ylva_frost", "mokra_bloodbags", "MeadStaminaMedium", 1);
            Add("bjarki_goldtooth", "mokra_bloodbags", "Cloudberry", 12);
            Add("ragnar_turnipson", "mokra_bloodbags", "Barley", 10);
            Add("cmok", "mokra_bloodbags", "BlackMarble", 10);
            Add("grelka", "mokra_bloodbags", "Softtissue", 4);
            Add("spalony_zenek", "mokra_bloodbags", "ProustitePowder", 4);
            Add("skjold_cinderborn", "mokra_bloodbags", "LoxPelt", 8);

            // garvinia's first block; mokra_dzika gets Entrails 8 back, matching mokra_thistle.
            // Each block still has exactly 13 calls, which keeps the running total in step with
            // the hard-coded 910.
            Add("midka", "garvinia_iron", "MeadHealthMinor", 2);
            Add("troldad", "garvinia_iron", "GreydwarfEye", 12);
            Add("grimvald", "garvinia_iron", "SurtlingCore", 3);
            Add("rudy_warg", "garvinia_iron", "GreydwarfEye", 15);
            Add("mokra_dzika", "garvinia_iron", "Entrails", 8);
            Add("hrothgar", "garvinia_iron", "Obsidian", 12);
            Add("ylva_frost", "garvinia_iron", "FreezeGland", 6);
            Add("bjarki_goldtooth", "garvinia_iron", "Needle", 8);
            Add("ragnar_turnipson", "garvinia_iron", "LoxPelt", 6);
            Add("cmok", "garvinia_iron", "RoyalJelly", 6);
            Add("grelka", "garvinia_iron", "Sap", 8);
            Add("spalony_zenek", "garvinia_iron", "Grausten", 12);
            Add("skjold_cinderborn", "garvinia_iron", "Blackwood", 10);

            // garvinia's second block. mokra_dzika's Bloodbag 7 mirrors garvinia's row in
            // mokra_entrails.
            Add("midka", "garvinia_guck", "Feathers", 10);
            Add("troldad", "garvinia_guck", "Resin", 15);
            Add("grimvald", "garvinia_guck", "Feathers", 12);
            Add("rudy_warg", "garvinia_guck", "RoundLog", 12);
            Add("mokra_dzika", "garvinia_guck", "Bloodbag", 7);
            Add("hrothgar", "garvinia_guck", "WolfPelt", 6);
            Add("ylva_frost", "garvinia_guck", "Crystal", 6);
            Add("bjarki_goldtooth", "garvinia_guck", "Feathers", 15);
            Add("ragnar_turnipson", "garvinia_guck", "Cloudberry", 12);
            Add("cmok", "garvinia_guck", "YggdrasilWood", 10);
            Add("grelka", "garvinia_guck", "BlackMarble", 10);
            Add("spalony_zenek", "garvinia_guck", "CelestialFeather", 5);
            Add("skjold_cinderborn", "garvinia_guck", "ProustitePowder", 4);

            // Third garvinia block. mokra_dzika receives Ooze 7, the value garvinia gets in
            // mokra_scrap_iron.
            Add("midka", "garvinia_chains", "DeerHide", 8);
            Add("troldad", "garvinia_chains", "MeadHealthMinor", 2);
            Add("grimvald", "garvinia_chains", "Resin", 20);
            Add("rudy_warg", "garvinia_chains", "SurtlingCore", 3);
            Add("mokra_dzika", "garvinia_chains", "Ooze", 7);
            Add("hrothgar", "garvinia_chains", "MeadStaminaMedium", 1);
            Add("ylva_frost", "garvinia_chains", "Obsidian", 12);
            Add("bjarki_goldtooth", "garvinia_chains", "Barley", 10);
            Add("ragnar_turnipson", "garvinia_chains", "Needle", 8);
            Add("cmok", "garvinia_chains", "Softtissue", 4);
            Add("grelka", "garvinia_chains", "RoyalJelly", 6);
            Add("spalony_zenek", "garvinia_chains", "LoxPelt", 8);
            Add("skjold_cinderborn", "garvinia_chains", "Grausten", 12);

            // mokra_dzika's Thistle 10 mirrors mokra_roots. It is the same item and amount
            // garvinia gets in second-position blocks.
            Add("midka", "garvinia_sausages", "GreydwarfEye", 12);
            Add("troldad", "garvinia_sausages", "Feathers", 10);
            Add("grimvald", "garvinia_sausages", "GreydwarfEye", 15);
            Add("rudy_warg", "garvinia_sausages", "Feathers", 12);
            Add("mokra_dzika", "garvinia_sausages", "Thistle", 10);
            Add("hrothgar", "garvinia_sausages", "FreezeGland", 6);
            Add("ylva_frost", "garvinia_sausages", "WolfPelt", 6);
            Add("bjarki_goldtooth", "garvinia_sausages", "LoxPelt", 6);
            Add("ragnar_turnipson", "garvinia_sausages", "Feathers", 15);
            Add("cmok", "garvinia_sausages", "Sap", 8);
            Add("grelka", "garvinia_sausages", "YggdrasilWood", 10);
            Add("spalony_zenek", "garvinia_sausages", "Blackwood", 10);
            Add("skjold_cinderborn", "garvinia_sausages", "CelestialFeather", 5);

            // Last garvinia block. mokra_dzika gets ElderBark 10, mirroring mokra_bloodbags; in
            // most fifth blocks that reward goes to garvinia instead.
            Add("midka", "garvinia_bark", "Resin", 15);
            Add("troldad", "garvinia_bark", "DeerHide", 8);
            Add("grimvald", "garvinia_bark", "RoundLog", 12);
            Add("rudy_warg", "garvinia_bark", "Resin", 20);
            Add("mokra_dzika", "garvinia_bark", "ElderBark", 10);
            Add("hrothgar", "garvinia_bark", "Crystal", 6);
            Add("ylva_frost", "garvinia_bark", "MeadStaminaMedium", 1);
            Add("bjarki_goldtooth", "garvinia_bark", "Cloudberry", 12);
            Add("ragnar_turnipson", "garvinia_bark", "Barley", 10);
            Add("cmok", "garvinia_bark", "BlackMarble", 10);
            Add("grelka", "garvinia_bark", "Softtissue", 4);
            Add("spalony_zenek", "garvinia_bark", "ProustitePowder", 4);
            Add("skjold_cinderborn", "garvinia_bark", "LoxPelt", 8);

            // hrothgar's first block. ylva_frost gets Obsidian 12, the item hrothgar gets in other
            // first blocks, instead of the FreezeGland 6 ylva_frost gets elsewhere.
            Add("midka", "hrothgar_obsidian", "MeadHealthMinor", 2);
            Add("troldad", "hrothgar_obsidian", "GreydwarfEye", 12);
            Add("grimvald", "hrothgar_obsidian", "SurtlingCore", 3);
            Add("rudy_warg", "hrothgar_obsidian", "GreydwarfEye", 15);
            Add("mokra_dzika", "hrothgar_obsidian", "Entrails", 8);
            Add("garvinia", "hrothgar_obsidian", "Bloodbag", 7);
            Add("ylva_frost", "hrothgar_obsidian", "Obsidian", 12);
            Add("bjarki_goldtooth", "hrothgar_obsidian", "Needle", 8);
            Add("ragnar_turnipson", "hrothgar_obsidian", "LoxPelt", 6);
            Add("cmok", "hrothgar_obsidian", "RoyalJelly", 6);
            Add("grelka", "hrothgar_obsidian", "Sap", 8);
            Add("spalony_zenek", "hrothgar_obsidian", "Grausten", 12);
            Add("skjold_cinderborn", "hrothgar_obsidian", "Blackwood", 10);

            // ylva_frost's FreezeGland 6 here pairs with hrothgar's row in ylva_onion_seeds. In
            // most second blocks, ylva_frost gets Crystal 6 instead.
            Add("midka", "hrothgar_silver", "Feathers", 10);
            Add("troldad", "hrothgar_silver", "Resin", 15);
            Add("grimvald", "hrothgar_silver", "Feathers", 12);
            Add("rudy_warg", "hrothgar_silver", "RoundLog", 12);
            Add("mokra_dzika", "hrothgar_silver", "Ooze", 7);
            Add("garvinia", "hrothgar_silver", "Thistle", 10);
            Add("ylva_frost", "hrothgar_silver", "FreezeGland", 6);
            Add("bjarki_goldtooth", "hrothgar_silver", "Feathers", 15);
            Add("ragnar_turnipson", "hrothgar_silver", "Cloudberry", 12);
            Add("cmok", "hrothgar_silver", "YggdrasilWood", 10);
            Add("grelka", "hrothgar_silver", "BlackMarble", 10);
            Add("spalony_zenek", "hrothgar_silver", "CelestialFeather", 5);
            Add("skjold_cinderborn", "hrothgar_silver", "ProustitePowder", 4);

            // ylva_frost gets WolfPelt 6, mirrored in ylva_frost_mead. WolfPelt 6 is also
            // hrothgar's usual second-position reward, so that pelt reward moves between these two
            // traders across positions.
            Add("midka", "hrothgar_wolf_meat", "DeerHide", 8);
            Add("troldad", "hrothgar_wolf_meat", "MeadHealthMinor", 2);
            Add("grimvald", "hrothgar_wolf_meat", "Resin", 20);
            Add("rudy_warg", "hrothgar_wolf_meat", "SurtlingCore", 3);
            Add("mokra_dzika", "hrothgar_wolf_meat", "ElderBark", 10);
            Add("garvinia", "hrothgar_wolf_meat", "Entrails", 8);
            Add("ylva_frost", "hrothgar_wolf_meat", "WolfPelt", 6);
            Add("bjarki_goldtooth", "hrothgar_wolf_meat", "Barley", 10);
            Add("ragnar_turnipson", "hrothgar_wolf_meat", "Needle", 8);
            Add("cmok", "hrothgar_wolf_meat", "Softtissue", 4);
            Add("grelka", "hrothgar_wolf_meat", "RoyalJelly", 6);
            Add("spalony_zenek", "hrothgar_wolf_meat", "LoxPelt", 8);
            Add("skjold_cinderborn", "hrothgar_wolf_meat", "Grausten", 12);

            // Fourth hrothgar block. ylva_frost's Crystal 6 mirrors hrothgar's row in ylva_silver.
            Add("midka", "hrothgar_crystal", "GreydwarfEye", 12);
            Add("troldad", "hrothgar_crystal", "Feathers", 10);
            Add("grimvald", "hrothgar_crystal", "GreydwarfEye", 15);
            Add("rudy_warg", "hrothgar_crystal", "Feathers", 12);
            Add("mokra_dzika", "hrothgar_crystal", "Bloodbag", 7);
            Add("garvinia", "hrothgar_crystal", "Ooze", 7);
            Add("ylva_frost", "hrothgar_crystal", "Crystal", 6);
            Add("bjarki_goldtooth", "hrothgar_crystal", "LoxPelt", 6);
            Add("ragnar_turnipson", "hrothgar_crystal", "Feathers", 15);
            Add("cmok", "hrothgar_crystal", "Sap", 8);
            Add("grelka", "hrothgar_crystal", "YggdrasilWood", 10);
            Add("spalony_zenek", "hrothgar_crystal", "Blackwood", 10);
            Add("skjold_cinderborn", "hrothgar_crystal", "CelestialFeather", 5);

            // Last hrothgar block. ylva_frost's MeadStaminaMedium 1 is both the pair value and
            // ylva_frost's usual fifth-position reward, so this row looks like the surrounding
            // default rows.
            Add("midka", "hrothgar_wolf_pelts", "Resin", 15);
            Add("troldad", "hrothgar_wolf_pelts", "DeerHide", 8);
            Add("grimvald", "hrothgar_wolf_pelts", "RoundLog", 12);
            Add("rudy_warg", "hrothgar_wolf_pelts", "Resin", 20);
            Add("mokra_dzika", "hrothgar_wolf_pelts", "Thistle", 10);
            Add("garvinia", "hrothgar_wolf_pelts", "ElderBark", 10);
            Add("ylva_frost", "hrothgar_wolf_pelts", "MeadStaminaMedium", 1);
            Add("bjarki_goldtooth", "hrothgar_wolf_pelts", "Cloudberry", 12);
            Add("ragnar_turnipson", "hrothgar_wolf_pelts", "Barley", 10);
            Add("cmok", "hrothgar_wolf_pelts", "BlackMarble", 10);
            Add("grelka", "hrothgar_wolf_pelts", "Softtissue", 4);
            Add("spalony_zenek", "hrothgar_wolf_pelts", "ProustitePowder", 4);
            Add("skjold_cinderborn", "hrothgar_wolf_pelts", "LoxPelt", 8);

            // ylva_frost's first block. hrothgar gets Obsidian 12, matching ylva_frost's row in
            // hrothgar_obsidian, while bjarki_goldtooth keeps the first-position Needle 8.
            Add("midka", "ylva_onions", "MeadHealthMinor", 2);
            Add("troldad", "ylva_onions", "GreydwarfEye", 12);
            Add("grimvald", "ylva_onions", "SurtlingCore", 3);
            Add("rudy_warg", "ylva_onions", "GreydwarfEye", 15);
            Add("mokra_dzika", "ylva_onions", "Entrails", 8);
            Add("garvinia", "ylva_onions", "Bloodbag", 7);
            Add("hrothgar", "ylva_onions", "Obsidian", 12);
            Add("bjarki_goldtooth", "ylva_onions", "Needle", 8);
            Add("ragnar_turnipson", "ylva_onions", "LoxPelt", 6);
            Add("cmok", "ylva_onions", "RoyalJelly", 6);
            Add("grelka", "ylva_onions", "Sap", 8);
            Add("spalony_zenek", "ylva_onions", "Grausten", 12);
            Add("skjold_cinderborn", "ylva_onions", "Blackwood", 10);

            Add("midka", "ylva_onion_seeds", "Feathers", 10);
            Add("troldad", "ylva_onion_seeds", "Resin", 15);
            Add("grimvald", "ylva_onion_seeds", "Feathers", 12);
            Add("rudy_warg", "ylva_onion_seeds", "RoundLog", 12);
            Add("mokra_dzika", "ylva_onion_seeds", "Ooze", 7);
            Add("garvinia", "ylva_onion_seeds", "Thistle", 10);
            Add("hrothgar", "ylva_onion_seeds", "FreezeGland", 6);
            Add("bjarki_goldtooth", "ylva_onion_seeds", "Feathers", 15);
            Add("ragnar_turnipson", "ylva_onion_seeds", "Cloudberry", 12);
            Add("cmok", "ylva_onion_seeds", "YggdrasilWood", 10);
            Add("grelka", "ylva_onion_seeds", "BlackMarble", 10);
            Add("spalony_zenek", "ylva_onion_seeds", "CelestialFeather", 5);
            Add("skjold_cinderborn", "ylva_onion_seeds", "ProustitePowder", 4);

            Add("midka", "ylva_frost_mead", "DeerHide", 8);
            Add("troldad", "ylva_frost_mead", "MeadHealthMinor", 2);
            Add("grimvald", "ylva_frost_mead", "Resin", 20);
            Add("rudy_warg", "ylva_frost_mead", "SurtlingCore", 3);
            Add("mokra_dzika", "ylva_frost_mead", "ElderBark", 10);
            Add("garvinia", "ylva_frost_mead", "Entrails", 8);
            Add("hrothgar", "ylva_frost_mead", "WolfPelt", 6);
            Add("bjarki_goldtooth", "ylva_frost_mead", "Barley", 10);
            Add("ragnar_turnipson", "ylva_frost_mead", "Needle", 8);
            Add("cmok", "ylva_frost_mead", "Softtissue", 4);
            Add("grelka", "ylva_frost_mead", "RoyalJelly", 6);
            Add("spalony_zenek", "ylva_frost_mead", "LoxPelt", 8);
            Add("skjold_cinderborn", "ylva_frost_mead", "Grausten", 12);

            Add("midka", "ylva_silver", "GreydwarfEye", 12);
            Add("troldad", "ylva_silver", "Feathers", 10);
            Add("grimvald", "ylva_silver", "GreydwarfEye", 15);
            Add("rudy_warg", "ylva_silver", "Feathers", 12);
            Add("mokra_dzika", "ylva_silver", "Bloodbag", 7);
            Add("garvinia", "ylva_silver", "Ooze", 7);
            Add("hrothgar", "ylva_silver", "Crystal", 6);
            Add("bjarki_goldtooth", "ylva_silver", "LoxPelt", 6);
            Add("ragnar_turnipson", "ylva_silver", "Feathers", 15);
            Add("cmok", "ylva_silver", "Sap", 8);
            Add("grelka", "ylva_silver", "YggdrasilWood", 10);
            Add("spalony_zenek", "ylva_silver", "Blackwood", 10);
            Add("skjold_cinderborn", "ylva_silver", "CelestialFeather", 5);

            Add("midka", "ylva_crystal", "Resin", 15);
            Add("troldad", "ylva_crystal", "DeerHide", 8);
            Add("grimvald", "ylva_crystal", "RoundLog", 12);
            Add("rudy_warg", "ylva_crystal", "Resin", 20);
            Add("mokra_dzika", "ylva_crystal", "Thistle", 10);
            Add("garvinia", "ylva_crystal", "ElderBark", 10);
            Add("hrothgar", "ylva_crystal", "MeadStaminaMedium", 1);
            Add("bjarki_goldtooth", "ylva_crystal", "Cloudberry", 12);
            Add("ragnar_turnipson", "ylva_crystal", "Barley", 10);
            Add("cmok", "ylva_crystal", "BlackMarble", 10);
            Add("grelka", "ylva_crystal", "Softtissue", 4);
            Add("spalony_zenek", "ylva_crystal", "ProustitePowder", 4);
            Add("skjold_cinderborn", "ylva_crystal", "LoxPelt", 8);

            // bjarki_goldtooth's first block. ragnar_turnipson gets Needle 8, paid back in
            // ragnar_barley, instead of the LoxPelt 6 ragnar_turnipson gets in other first blocks.
            Add("midka", "bjarki_barley", "MeadHealthMinor", 2);
            Add("troldad", "bjarki_barley", "GreydwarfEye", 12);
            Add("grimvald", "bjarki_barley", "SurtlingCore", 3);
            Add("rudy_warg", "bjarki_barley", "GreydwarfEye", 15);
            Add("mokra_dzika", "bjarki_barley", "Entrails", 8);
            Add("garvinia", "bjarki_barley", "Bloodbag", 7);
            Add("hrothgar", "bjarki_barley", "Obsidian", 12);
            Add("ylva_frost", "bjarki_barley", "FreezeGland", 6);
            Add("ragnar_turnipson", "bjarki_barley", "Needle", 8);
            Add("cmok", "bjarki_barley", "RoyalJelly", 6);
            Add("grelka", "bjarki_barley", "Sap", 8);
            Add("spalony_zenek", "bjarki_barley", "Grausten", 12);
            Add("skjold_cinderborn", "bjarki_barley", "Blackwood", 10);

            // ragnar_turnipson's LoxPelt 6 mirrors ragnar_flour. Here LoxPelt 6 is a
            // second-position pair value, while elsewhere it is ragnar_turnipson's first-position
            // default.
            Add("midka", "bjarki_flax", "Feathers", 10);
            Add("troldad", "bjarki_flax", "Resin", 15);
            Add("grimvald", "bjarki_flax", "Feathers", 12);
            Add("rudy_warg", "bjarki_flax", "RoundLog", 12);
            Add("mokra_dzika", "bjarki_flax", "Ooze", 7);
            Add("garvinia", "bjarki_flax", "Thistle", 10);
            Add("hrothgar", "bjarki_flax", "WolfPelt", 6);
            Add("ylva_frost", "bjarki_flax", "Crystal", 6);
            Add("ragnar_turnipson", "bjarki_flax", "LoxPelt", 6);
            Add("cmok", "bjarki_flax", "YggdrasilWood", 10);
            Add("grelka", "bjarki_flax", "BlackMarble", 10);
            Add("spalony_zenek", "bjarki_flax", "CelestialFeather", 5);
            Add("skjold_cinderborn", "bjarki_flax", "ProustitePowder", 4);

            // ragnar_turnipson gets Feathers 15, mirrored by bjarki_goldtooth in ragnar_flax. In
            // other third blocks, ragnar_turnipson gets Needle 8.
            Add("midka", "bjarki_cloudberries", "DeerHide", 8);
            Add("troldad", "bjarki_cloudberries", "MeadHealthMinor", 2);
            Add("grimvald", "bjarki_cloudberries", "Resin", 20);
            Add("rudy_warg", "bjarki_cloudberries", "SurtlingCore", 3);
            Add("mokra_dzika", "bjarki_cloudberries", "ElderBark", 10);
            Add("garvinia", "bjarki_cloudberries", "Entrails", 8);
            Add("hrothgar", "bjarki_cloudberries", "MeadStaminaMedium", 1);
            Add("ylva_frost", "bjarki_cloudberries", "Obsidian", 12);
            Add("ragnar_turnipson", "bjarki_cloudberries", "Feathers", 15);
            Add("cmok", "bjarki_cloudberries", "Softtissue", 4);
            Add("grelka", "bjarki_cloudberries", "RoyalJelly", 6);
            Add("spalony_zenek", "bjarki_cloudberries", "LoxPelt", 8);
            Add("skjold_cinderborn", "bjarki_cloudberries", "Grausten", 12);

            // ragnar_turnipson's Cloudberry 12 mirrors bjarki_goldtooth's row in
            // ragnar_blackmetal.
            Add("midka", "bjarki_blackmetal", "GreydwarfEye", 12);
            Add("troldad", "bjarki_blackmetal", "Feathers", 10);
            Add("grimvald", "bjarki_blackmetal", "GreydwarfEye", 15);
            Add("rudy_warg", "bjarki_blackmetal", "Feathers", 12);
            Add("mokra_dzika", "bjarki_blackmetal", "Bloodbag", 7);
            Add("garvinia", "bjarki_blackmetal", "Ooze", 7);
            Add("hrothgar", "bjarki_blackmetal", "FreezeGland", 6);
            Add("ylva_frost", "bjarki_blackmetal", "WolfPelt", 6);
            Add("ragnar_turnipson", "bjarki_blackmetal", "Cloudberry", 12);
            Add("cmok", "bjarki_blackmetal", "Sap", 8);
            Add("grelka", "bjarki_blackmetal", "YggdrasilWood", 10);
            Add("spalony_zenek", "bjarki_blackmetal", "Blackwood", 10);
            Add("skjold_cinderborn", "bjarki_blackmetal", "CelestialFeather", 5);

            // Last bjarki block. ragnar_turnipson's Barley 10 mirrors bjarki_goldtooth's row in
            // ragnar_lox_meat.
            Add("midka", "bjarki_coins", "Resin", 15);
            Add("troldad", "bjarki_coins", "DeerHide", 8);
            Add("grimvald", "bjarki_coins", "RoundLog", 12);
            Add("rudy_warg", "bjarki_coins", "Resin", 20);
            Add("mokra_dzika", "bjarki_coins", "Thistle", 10);
            Add("garvinia", "bjarki_coins", "ElderBark", 10);
            Add("hrothgar", "bjarki_coins", "Crystal", 6);
            Add("ylva_frost", "bjarki_coins", "MeadStaminaMedium", 1);
            Add("ragnar_turnipson", "bjarki_coins", "Barley", 10);
            Add("cmok", "bjarki_coins", "BlackMarble", 10);
            Add("grelka", "bjarki_coins", "Softtissue", 4);
            Add("spalony_zenek", "bjarki_coins", "ProustitePowder", 4);
            Add("skjold_cinderborn", "bjarki_coins", "LoxPelt", 8);

            // ragnar_turnipson's first block. bjarki_goldtooth gets Needle 8, which equals its
            // usual first-position reward, so this paired row reads like any other.
            Add("midka", "ragnar_barley", "MeadHealthMinor", 2);
            Add("troldad", "ragnar_barley", "GreydwarfEye", 12);
            Add("grimvald", "ragnar_barley", "SurtlingCore", 3);
            Add("rudy_warg", "ragnar_barley", "GreydwarfEye", 15);
            Add("mokra_dzika", "ragnar_barley", "Entrails", 8);
            Add("garvinia", "ragnar_barley", "Bloodbag", 7);
            Add("hrothgar", "ragnar_barley", "Obsidian", 12);
            Add("ylva_frost", "ragnar_barley", "FreezeGland", 6);
            Add("bjarki_goldtooth", "ragnar_barley", "Needle", 8);
            Add("cmok", "ragnar_barley", "RoyalJelly", 6);
            Add("grelka", "ragnar_barley", "Sap", 8);
            Add("spalony_zenek", "ragnar_barley", "Grausten", 12);
            Add("skjold_cinderborn", "ragnar_barley", "Blackwood", 10);

            Add("midka", "ragnar_flour", "Feathers", 10);
            Add("troldad", "ragnar_flour", "Resin", 15);
            Add("grimvald", "ragnar_flour", "Feathers", 12);
            Add("rudy_warg", "ragnar_flour", "RoundLog", 12);
            Add("mokra_dzika", "ragnar_flour", "Ooze", 7);
            Add("garvinia", "ragnar_flour", "Thistle", 10);
            Add("hrothgar", "ragnar_flour", "WolfPelt", 6);
            Add("ylva_frost", "ragnar_flour", "Crystal", 6);
            Add("bjarki_goldtooth", "ragnar_flour", "LoxPelt", 6);
            Add("cmok", "ragnar_flour", "YggdrasilWood", 10);
            Add("grelka", "ragnar_flour", "BlackMarble", 10);
            Add("spalony_zenek", "ragnar_flour", "CelestialFeather", 5);
            Add("skjold_cinderborn", "ragnar_flour", "ProustitePowder", 4);

            Add("midka", "ragnar_flax", "DeerHide", 8);
            Add("troldad", "ragnar_flax", "MeadHealthMinor", 2);
            Add("grimvald", "ragnar_flax", "Resin", 20);
            Add("rudy_warg", "ragnar_flax", "SurtlingCore", 3);
            Add("mokra_dzika", "ragnar_flax", "ElderBark", 10);
            Add("garvinia", "ragnar_flax", "Entrails", 8);
            Add("hrothgar", "ragnar_flax", "MeadStaminaMedium", 1);
            Add("ylva_frost", "ragnar_flax", "Obsidian", 12);
            Add("bjarki_goldtooth", "ragnar_flax", "Feathers", 15);
            Add("cmok", "ragnar_flax", "Softtissue", 4);
            Add("grelka", "ragnar_flax", "RoyalJelly", 6);
            Add("spalony_zenek", "ragnar_flax", "LoxPelt", 8);
            Add("skjold_cinderborn", "ragnar_flax", "Grausten", 12);

            Add("midka", "ragnar_blackmetal", "GreydwarfEye", 12);
            Add("troldad", "ragnar_blackmetal", "Feathers", 10);
            Add("grimvald", "ragnar_blackmetal", "GreydwarfEye", 15);
            Add("rudy_warg", "ragnar_blackmetal", "Feathers", 12);
            Add("mokra_dzika", "ragnar_blackmetal", "Bloodbag", 7);
            Add("garvinia", "ragnar_blackmetal", "Ooze", 7);
            Add("hrothgar", "ragnar_blackmetal", "FreezeGland", 6);
            Add("ylva_frost", "ragnar_blackmetal", "WolfPelt", 6);
            Add("bjarki_goldtooth", "ragnar_blackmetal", "Cloudberry", 12);
            Add("cmok", "ragnar_blackmetal", "Sap", 8);
            Add("grelka", "ragnar_blackmetal", "YggdrasilWood", 10);
            Add("spalony_zenek", "ragnar_blackmetal", "Blackwood", 10);
            Add("skjold_cinderborn", "ragnar_blackmetal", "CelestialFeather", 5);

            Add("midka", "ragnar_lox_meat", "Resin", 15);
            Add("troldad", "ragnar_lox_meat", "DeerHide", 8);
            Add("grimvald", "ragnar_lox_meat", "RoundLog", 12);
            Add("rudy_warg", "ragnar_lox_meat", "Resin", 20);
            Add("mokra_dzika", "ragnar_lox_meat", "Thistle", 10);
            Add("garvinia", "ragnar_lox_meat", "ElderBark", 10);
            Add("hrothgar", "ragnar_lox_meat", "Crystal", 6);
            Add("ylva_frost", "ragnar_lox_meat", "MeadStaminaMedium", 1);
            Add("bjarki_goldtooth", "ragnar_lox_meat", "Barley", 10);
            Add("cmok", "ragnar_lox_meat", "BlackMarble", 10);
            Add("grelka", "ragnar_lox_meat", "Softtissue", 4);
            Add("spalony_zenek", "ragnar_lox_meat", "ProustitePowder", 4);
            Add("skjold_cinderborn", "ragnar_lox_meat", "LoxPelt", 8);

            // cmok's first block. grelka gets RoyalJelly 6, mirrored in grelka_magecaps, instead
            // of the Sap 8 grelka gets in other first blocks.
            Add("midka", "cmok_puffs", "MeadHealthMinor", 2);
            Add("troldad", "cmok_puffs", "GreydwarfEye", 12);
            Add("grimvald", "cmok_puffs", "SurtlingCore", 3);
            Add("rudy_warg", "cmok_puffs", "GreydwarfEye", 15);
            Add("mokra_dzika", "cmok_puffs", "Entrails", 8);
            Add("garvinia", "cmok_puffs", "Bloodbag", 7);
            Add("hrothgar", "cmok_puffs", "Obsidian", 12);
            Add("ylva_frost", "cmok_puffs", "FreezeGland", 6);
            Add("bjarki_goldtooth", "cmok_puffs", "Needle", 8);
            Add("ragnar_turnipson", "cmok_puffs", "LoxPelt", 6);
            Add("grelka", "cmok_puffs", "RoyalJelly", 6);
            Add("spalony_zenek", "cmok_puffs", "Grausten", 12);
            Add("skjold_cinderborn", "cmok_puffs", "Blackwood", 10);

            Add("midka", "cmok_softtissue", "Feathers", 10);
            Add("troldad", "cmok_softtissue", "Resin", 15);
            Add("grimvald", "cmok_softtissue", "Feathers", 12);
            Add("rudy_warg", "cmok_softtissue", "RoundLog", 12);
            Add("mokra_dzika", "cmok_softtissue", "Ooze", 7);
            Add("garvinia", "cmok_softtissue", "Thistle", 10);
            Add("hrothgar", "cmok_softtissue", "WolfPelt", 6);
            Add("ylva_frost", "cmok_softtissue", "Crystal", 6);
            Add("bjarki_goldtooth", "cmok_softtissue", "Feathers", 15);
            Add("ragnar_turnipson", "cmok_softtissue", "Cloudberry", 12);
            Add("grelka", "cmok_softtissue", "Sap", 8);
            Add("spalony_zenek", "cmok_softtissue", "CelestialFeather", 5);
            Add("skjold_cinderborn", "cmok_softtissue", "ProustitePowder", 4);

            // grelka's YggdrasilWood 10 mirrors cmok's row in grelka_marble.
            Add("midka", "cmok_yggwood", "DeerHide", 8);
            Add("troldad", "cmok_yggwood", "MeadHealthMinor", 2);
            Add("grimvald", "cmok_yggwood", "Resin", 20);
            Add("rudy_warg", "cmok_yggwood", "SurtlingCore", 3);
            Add("mokra_dzika", "cmok_yggwood", "ElderBark", 10);
            Add("garvinia", "cmok_yggwood", "Entrails", 8);
            Add("hrothgar", "cmok_yggwood", "MeadStaminaMedium", 1);
            Add("ylva_frost", "cmok_yggwood", "Obsidian", 12);
            Add("bjarki_goldtooth", "cmok_yggwood", "Barley", 10);
            Add("ragnar_turnipson", "cmok_yggwood", "Needle", 8);
            Add("grelka", "cmok_yggwood", "YggdrasilWood", 10);
            Add("spalony_zenek", "cmok_yggwood", "LoxPelt", 8);
            Add("skjold_cinderborn", "cmok_yggwood", "Grausten", 12);

            // grelka's BlackMarble 10 mirrors cmok's row in grelka_sap.
            Add("midka", "cmok_marble", "GreydwarfEye", 12);
            Add("troldad", "cmok_marble", "Feathers", 10);
            Add("grimvald", "cmok_marble", "GreydwarfEye", 15);
            Add("rudy_warg", "cmok_marble", "Feathers", 12);
            Add("mokra_dzika", "cmok_marble", "Bloodbag", 7);
            Add("garvinia", "cmok_marble", "Ooze", 7);
            Add("hrothgar", "cmok_marble", "FreezeGland", 6);
            Add("ylva_frost", "cmok_marble", "WolfPelt", 6);
            Add("bjarki_goldtooth", "cmok_marble", "LoxPelt", 6);
            Add("ragnar_turnipson", "cmok_marble", "Feathers", 15);
            Add("grelka", "cmok_marble", "BlackMarble", 10);
            Add("spalony_zenek", "cmok_marble", "Blackwood", 10);
            Add("skjold_cinderborn", "cmok_marble", "CelestialFeather", 5);

            Add("midka", "cmok_sap", "Resin", 15);
            Add("troldad", "cmok_sap", "DeerHide", 8);
            Add("grimvald", "cmok_sap", "RoundLog", 12);
            Add("rudy_warg", "cmok_sap", "Resin", 20);
            Add("mokra_dzika", "cmok_sap", "Thistle", 10);
            Add("garvinia", "cmok_sap", "ElderBark", 10);
            Add("hrothgar", "cmok_sap", "Crystal", 6);
            Add("ylva_frost", "cmok_sap", "MeadStaminaMedium", 1);
            Add("bjarki_goldtooth", "cmok_sap", "Cloudberry", 12);
            Add("ragnar_turnipson", "cmok_sap", "Barley", 10);
            Add("grelka", "cmok_sap", "Softtissue", 4);
            Add("spalony_zenek", "cmok_sap", "ProustitePowder", 4);
            Add("skjold_cinderborn", "cmok_sap", "LoxPelt", 8);

            // grelka's first block. cmok gets RoyalJelly 6, which is also cmok's usual
            // first-position reward.
            Add("midka", "grelka_magecaps", "MeadHealthMinor", 2);
            Add("troldad", "grelka_magecaps", "GreydwarfEye", 12);
            Add("grimvald", "grelka_magecaps", "SurtlingCore", 3);
            Add("rudy_warg", "grelka_magecaps", "GreydwarfEye", 15);
            Add("mokra_dzika", "grelka_magecaps", "Entrails", 8);
            Add("garvinia", "grelka_magecaps", "Bloodbag", 7);
            Add("hrothgar", "grelka_magecaps", "Obsidian", 12);
            Add("ylva_frost", "grelka_magecaps", "FreezeGland", 6);
            Add("bjarki_goldtooth", "grelka_magecaps", "Needle", 8);
            Add("ragnar_turnipson", "grelka_magecaps", "LoxPelt", 6);
            Add("cmok", "grelka_magecaps", "RoyalJelly", 6);
            Add("spalony_zenek", "grelka_magecaps", "Grausten", 12);
            Add("skjold_cinderborn", "grelka_magecaps", "Blackwood", 10);

            Add("midka", "grelka_eitr", "Feathers", 10);
            Add("troldad", "grelka_eitr", "Resin", 15);
            Add("grimvald", "grelka_eitr", "Feathers", 12);
            Add("rudy_warg", "grelka_eitr", "RoundLog", 12);
            Add("mokra_dzika", "grelka_eitr", "Ooze", 7);
            Add("garvinia", "grelka_eitr", "Thistle", 10);
            Add("hrothgar", "grelka_eitr", "WolfPelt", 6);
            Add("ylva_frost", "grelka_eitr", "Crystal", 6);
            Add("bjarki_goldtooth", "grelka_eitr", "Feathers", 15);
            Add("ragnar_turnipson", "grelka_eitr", "Cloudberry", 12);
            Add("cmok", "grelka_eitr", "Sap", 8);
            Add("spalony_zenek", "grelka_eitr", "CelestialFeather", 5);
            Add("skjold_cinderborn", "grelka_eitr", "ProustitePowder", 4);

            Add("midka", "grelka_marble", "DeerHide", 8);
            Add("troldad", "grelka_marble", "MeadHealthMinor", 2);
            Add("grimvald", "grelka_marble", "Resin", 20);
            Add("rudy_warg", "grelka_marble", "SurtlingCore", 3);
            Add("mokra_dzika", "grelka_marble", "ElderBark", 10);
            Add("garvinia", "grelka_marble", "Entrails", 8);
            Add("hrothgar", "grelka_marble", "MeadStaminaMedium", 1);
            Add("ylva_frost", "grelka_marble", "Obsidian", 12);
            Add("bjarki_goldtooth", "grelka_marble", "Barley", 10);
            Add("ragnar_turnipson", "grelka_marble", "Needle", 8);
            Add("cmok", "grelka_marble", "YggdrasilWood", 10);
            Add("spalony_zenek", "grelka_marble", "LoxPelt", 8);
            Add("skjold_cinderborn", "grelka_marble", "Grausten", 12);

            Add("midka", "grelka_sap", "GreydwarfEye", 12);
            Add("troldad", "grelka_sap", "Feathers", 10);
            Add("grimvald", "grelka_sap", "GreydwarfEye", 15);
            Add("rudy_warg", "grelka_sap", "Feathers", 12);
            Add("mokra_dzika", "grelka_sap", "Bloodbag", 7);
            Add("garvinia", "grelka_sap", "Ooze", 7);
            Add("hrothgar", "grelka_sap", "FreezeGland", 6);
            Add("ylva_frost", "grelka_sap", "WolfPelt", 6);
            Add("bjarki_goldtooth", "grelka_sap", "LoxPelt", 6);
            Add("ragnar_turnipson", "grelka_sap", "Feathers", 15);
            Add("cmok", "grelka_sap", "BlackMarble", 10);
            Add("spalony_zenek", "grelka_sap", "Blackwood", 10);
            Add("skjold_cinderborn", "grelka_sap", "CelestialFeather", 5);

            Add("midka", "grelka_jelly", "Resin", 15);
            Add("troldad", "grelka_jelly", "DeerHide", 8);
            Add("grimvald", "grelka_jelly", "RoundLog", 12);
            Add("rudy_warg", "grelka_jelly", "Resin", 20);
            Add("mokra_dzika", "grelka_jelly", "Thistle", 10);
            Add("garvinia", "grelka_jelly", "ElderBark", 10);
            Add("hrothgar", "grelka_jelly", "Crystal", 6);
            Add("ylva_frost", "grelka_jelly", "MeadStaminaMedium", 1);
            Add("bjarki_goldtooth", "grelka_jelly", "Cloudberry", 12);
            Add("ragnar_turnipson", "grelka_jelly", "Barley", 10);
            Add("cmok", "grelka_jelly", "Softtissue", 4);
            Add("spalony_zenek", "grelka_jelly", "ProustitePowder", 4);
            Add("skjold_cinderborn", "grelka_jelly", "LoxPelt", 8);

            // spalony_zenek's blocks use the zenek_ prefix, and spalony_zenek is absent from them.
            // skjold_cinderborn gets Grausten 12 instead of the Blackwood 10 it gets in other
            // first blocks, and the same value is paid back in skjold_flametal.
            Add("midka", "zenek_grausten", "MeadHealthMinor", 2);
            Add("troldad", "zenek_grausten", "GreydwarfEye", 12);
            Add("grimvald", "zenek_grausten", "SurtlingCore", 3);
            Add("rudy_warg", "zenek_grausten", "GreydwarfEye", 15);
            Add("mokra_dzika", "zenek_grausten", "Entrails", 8);
            Add("garvinia", "zenek_grausten", "Bloodbag", 7);
            Add("hrothgar", "zenek_grausten", "Obsidian", 12);
            Add("ylva_frost", "zenek_grausten", "FreezeGland", 6);
            Add("bjarki_goldtooth", "zenek_grausten", "Needle", 8);
            Add("ragnar_turnipson", "zenek_grausten", "LoxPelt", 6);
            Add("cmok", "zenek_grausten", "RoyalJelly", 6);
            Add("grelka", "zenek_grausten", "Sap", 8);
            Add("skjold_cinderborn", "zenek_grausten", "Grausten", 12);

            // skjold_cinderborn's Blackwood 10 mirrors spalony_zenek's row in skjold_ashwood.
            Add("midka", "zenek_ashwood", "Feathers", 10);
            Add("troldad", "zenek_ashwood", "Resin", 15);
            Add("grimvald", "zenek_ashwood", "Feathers", 12);
            Add("rudy_warg", "zenek_ashwood", "RoundLog", 12);
            Add("mokra_dzika", "zenek_ashwood", "Ooze", 7);
            Add("garvinia", "zenek_ashwood", "Thistle", 10);
            Add("hrothgar", "zenek_ashwood", "WolfPelt", 6);
            Add("ylva_frost", "zenek_ashwood", "Crystal", 6);
            Add("bjarki_goldtooth", "zenek_ashwood", "Feathers", 15);
            Add("ragnar_turnipson", "zenek_ashwood", "Cloudberry", 12);
            Add("cmok", "zenek_ashwood", "YggdrasilWood", 10);
            Add("grelka", "zenek_ashwood", "BlackMarble", 10);
            Add("skjold_cinderborn", "zenek_ashwood", "Blackwood", 10);

            // skjold_cinderborn gets CelestialFeather 5, mirrored in skjold_grausten. In second
            // blocks, CelestialFeather 5 goes to spalony_zenek instead.
            Add("midka", "zenek_flametal", "DeerHide", 8);
            Add("troldad", "zenek_flametal", "MeadHealthMinor", 2);
            Add("grimvald", "zenek_flametal", "Resin", 20);
            Add("rudy_warg", "zenek_flametal", "SurtlingCore", 3);
            Add("mokra_dzika", "zenek_flametal", "ElderBark", 10);
            Add("garvinia", "zenek_flametal", "Entrails", 8);
            Add("hrothgar", "zenek_flametal", "MeadStaminaMedium", 1);
            Add("ylva_frost", "zenek_flametal", "Obsidian", 12);
            Add("bjarki_goldtooth", "zenek_flametal", "Barley", 10);
            Add("ragnar_turnipson", "zenek_flametal", "Needle", 8);
            Add("cmok", "zenek_flametal", "Softtissue", 4);
            Add("grelka", "zenek_flametal", "RoyalJelly", 6);
            Add("skjold_cinderborn", "zenek_flametal", "CelestialFeather", 5);

            // skjold_cinderborn's ProustitePowder 4 mirrors spalony_zenek's row in
            // skjold_fortification.
            Add("midka", "zenek_smoke", "GreydwarfEye", 12);
            Add("troldad", "zenek_smoke", "Feathers", 10);
            Add("grimvald", "zenek_smoke", "GreydwarfEye", 15);
            Add("rudy_warg", "zenek_smoke", "Feathers", 12);
            Add("mokra_dzika", "zenek_smoke", "Bloodbag", 7);
            Add("garvinia", "zenek_smoke", "Ooze", 7);
            Add("hrothgar", "zenek_smoke", "FreezeGland", 6);
            Add("ylva_frost", "zenek_smoke", "WolfPelt", 6);
            Add("bjarki_goldtooth", "zenek_smoke", "LoxPelt", 6);
            Add("ragnar_turnipson", "zenek_smoke", "Feathers", 15);
            Add("cmok", "zenek_smoke", "Sap", 8);
            Add("grelka", "zenek_smoke", "YggdrasilWood", 10);
            Add("skjold_cinderborn", "zenek_smoke", "ProustitePowder", 4);

            // skjold_cinderborn's LoxPelt 8 mirrors spalony_zenek's row in skjold_fire_medicine.
            Add("midka", "zenek_spicy_food", "Resin", 15);
            Add("troldad", "zenek_spicy_food", "DeerHide", 8);
            Add("grimvald", "zenek_spicy_food", "RoundLog", 12);
            Add("rudy_warg", "zenek_spicy_food", "Resin", 20);
            Add("mokra_dzika", "zenek_spicy_food", "Thistle", 10);
            Add("garvinia", "zenek_spicy_food", "ElderBark", 10);
            Add("hrothgar", "zenek_spicy_food", "Crystal", 6);
            Add("ylva_frost", "zenek_spicy_food", "MeadStaminaMedium", 1);
            Add("bjarki_goldtooth", "zenek_spicy_food", "Cloudberry", 12);
            Add("ragnar_turnipson", "zenek_spicy_food", "Barley", 10);
            Add("cmok", "zenek_spicy_food", "BlackMarble", 10);
            Add("grelka", "zenek_spicy_food", "Softtissue", 4);
            Add("skjold_cinderborn", "zenek_spicy_food", "LoxPelt", 8);

            // skjold_cinderborn's first block. spalony_zenek gets Grausten 12, the same as in
            // other first blocks, so only the absence of skjold_cinderborn marks this block.
            Add("midka", "skjold_flametal", "MeadHealthMinor", 2);
            Add("troldad", "skjold_flametal", "GreydwarfEye", 12);
            Add("grimvald", "skjold_flametal", "SurtlingCore", 3);
            Add("rudy_warg", "skjold_flametal", "GreydwarfEye", 15);
            Add("mokra_dzika", "skjold_flametal", "Entrails", 8);
            Add("garvinia", "skjold_flametal", "Bloodbag", 7);
            Add("hrothgar", "skjold_flametal", "Obsidian", 12);
            Add("ylva_frost", "skjold_flametal", "FreezeGland", 6);
            Add("bjarki_goldtooth", "skjold_flametal", "Needle", 8);
            Add("ragnar_turnipson", "skjold_flametal", "LoxPelt", 6);
            Add("cmok", "skjold_flametal", "RoyalJelly", 6);
            Add("grelka", "skjold_flametal", "Sap", 8);
            Add("spalony_zenek", "skjold_flametal", "Grausten", 12);

            Add("midka", "skjold_ashwood", "Feathers", 10);
            Add("troldad", "skjold_ashwood", "Resin", 15);
            Add("grimvald", "skjold_ashwood", "Feathers", 12);
            Add("rudy_warg", "skjold_ashwood", "RoundLog", 12);
            Add("mokra_dzika", "skjold_ashwood", "Ooze", 7);
            Add("garvinia", "skjold_ashwood", "Thistle", 10);
            Add("hrothgar", "skjold_ashwood", "WolfPelt", 6);
            Add("ylva_frost", "skjold_ashwood", "Crystal", 6);
            Add("bjarki_goldtooth", "skjold_ashwood", "Feathers", 15);
            Add("ragnar_turnipson", "skjold_ashwood", "Cloudberry", 12);
            Add("cmok", "skjold_ashwood", "YggdrasilWood", 10);
            Add("grelka", "skjold_ashwood", "BlackMarble", 10);
            Add("spalony_zenek", "skjold_ashwood", "Blackwood", 10);

            Add("midka", "skjold_grausten", "DeerHide", 8);
            Add("troldad", "skjold_grausten", "MeadHealthMinor", 2);
            Add("grimvald", "skjold_grausten", "Resin", 20);
            Add("rudy_warg", "skjold_grausten", "SurtlingCore", 3);
            Add("mokra_dzika", "skjold_grausten", "ElderBark", 10);
            Add("garvinia", "skjold_grausten", "Entrails", 8);
            Add("hrothgar", "skjold_grausten", "MeadStaminaMedium", 1);
            Add("ylva_frost", "skjold_grausten", "Obsidian", 12);
            Add("bjarki_goldtooth", "skjold_grausten", "Barley", 10);
            Add("ragnar_turnipson", "skjold_grausten", "Needle", 8);
            Add("cmok", "skjold_grausten", "Softtissue", 4);
            Add("grelka", "skjold_grausten", "RoyalJelly", 6);
            Add("spalony_zenek", "skjold_grausten", "CelestialFeather", 5);

            Add("midka", "skjold_fortification", "GreydwarfEye", 12);
            Add("troldad", "skjold_fortification", "Feathers", 10);
            Add("grimvald", "skjold_fortification", "GreydwarfEye", 15);
            Add("rudy_warg", "skjold_fortification", "Feathers", 12);
            Add("mokra_dzika", "skjold_fortification", "Bloodbag", 7);
            Add("garvinia", "skjold_fortification", "Ooze", 7);
            Add("hrothgar", "skjold_fortification", "FreezeGland", 6);
            Add("ylva_frost", "skjold_fortification", "WolfPelt", 6);
            Add("bjarki_goldtooth", "skjold_fortification", "LoxPelt", 6);
            Add("ragnar_turnipson", "skjold_fortification", "Feathers", 15);
            Add("cmok", "skjold_fortification", "Sap", 8);
            Add("grelka", "skjold_fortification", "YggdrasilWood", 10);
            Add("spalony_zenek", "skjold_fortification", "ProustitePowder", 4);

            // Final block. With 70 blocks of 13, the list now holds the 910 entries logged next.
            Add("midka", "skjold_fire_medicine", "Resin", 15);
            Add("troldad", "skjold_fire_medicine", "DeerHide", 8);
            Add("grimvald", "skjold_fire_medicine", "RoundLog", 12);
            Add("rudy_warg", "skjold_fire_medicine", "Resin", 20);
            Add("mokra_dzika", "skjold_fire_medicine", "Thistle", 10);
            Add("garvinia", "skjold_fire_medicine", "ElderBark", 10);
            Add("hrothgar", "skjold_fire_medicine", "Crystal", 6);
            Add("ylva_frost", "skjold_fire_medicine", "MeadStaminaMedium", 1);
            Add("bjarki_goldtooth", "skjold_fire_medicine", "Cloudberry", 12);
            Add("ragnar_turnipson", "skjold_fire_medicine", "Barley", 10);
            Add("cmok", "skjold_fire_medicine", "BlackMarble", 10);
            Add("grelka", "skjold_fire_medicine", "Softtissue", 4);
            Add("spalony_zenek", "skjold_fire_medicine", "LoxPelt", 8);

            // The 910 is a literal, not a computed value. Adding or removing an Add call means
            // editing it too, or the log shows a mismatch such as 909/910.
            Plugin.Log.LogDebug($"Cargo routes initialized: {Rewards.Count}/910");
        }

        /// <summary>
        /// Makes one pass over Rewards, collecting repeated keys and prefab names that ObjectDB
        /// cannot resolve, then logs warnings and a summary. It changes nothing, so bad entries
        /// stay in the list and are only reported. On an empty list, before Initialize has run, it
        /// logs a summary of zeros and no warnings.
        /// </summary>
        public static void Validate()
        {
            // Counts routes, not names. If one unknown prefab name is used by 13 routes, missing
            // rises by 13 while missingPrefabs gains only one entry.
            var missing = 0;
            // Despite its name, this set holds every distinct key seen. HashSet.Add returns false
            // on a repeat, which is what flags a duplicate, and the final Count is the number of
            // unique routes shown in the summary.
            var duplicates = new HashSet<string>();
            // A set, so that each unresolved name is warned about once however many routes use it.
            var missingPrefabs = new HashSet<string>();
            foreach (var reward in Rewards)
            {
                // The key is the trader id and the treasure id joined by '|', for example
                // troldad|midka_field_medicine. Item and amount are left out, so two entries for
                // the same pair count as duplicates even when their rewards differ.
                var key = $"{reward.TraderId}|{reward.TreasureId}";
                // Warns on every repeat after the first: three entries sharing one key produce two
                // warnings, while the set still counts that key once.
                if (!duplicates.Add(key))
                {
                    Plugin.Log.LogWarning($"Duplicate cargo route: {key}");
                }

                // The null-conditional makes the whole expression null when ObjectDB.instance is
                // null. In that case every route counts as missing and every distinct prefab name
                // is warned about, so an early call floods the log rather than throwing.
                if (ObjectDB.instance?.GetItemPrefab(reward.ItemPrefab) == null)
                {
                    missing++;
                    missingPrefabs.Add(reward.ItemPrefab);
                }
            }

            // Warnings are written after the loop, one per distinct name. Their order follows the
            // set's enumeration, not table order.
            foreach (var prefab in missingPrefabs)
            {
                // Logged at warning level once per name. The text does not tell apart a name
                // ObjectDB lacks from a run where ObjectDB.instance was null.
                Plugin.Log.LogWarning($"Cargo reward prefab genuinely missing after ObjectDB ready: {prefab}");
            }

            // After a single Initialize with the table as written, Rewards.Count is 910, and
            // unique equals it when no key repeats. missing and missing prefab names are both 0
            // when every item resolves.
            Plugin.Log.LogDebug($"Cargo routes ready: {Rewards.Count}; unique: {duplicates.Count}; missing reward routes: {missing}; missing prefab names: {missingPrefabs.Count}");
        }

        /// <summary>
        /// Wraps the four literals into a RewardDefinition and appends it, keeping each table row
        /// to one short call. It does no checking: empty ids, a zero or negative amount, or a
        /// repeated trader/treasure pair are stored as given. Only repeats and unresolved prefab
        /// names are reported later, by Validate.
        /// </summary>
        private static void Add(string traderId, string treasureId, string itemPrefab, int baseAmount)
        {
            Rewards.Add(new RewardDefinition(traderId, treasureId, itemPrefab, baseAmount));
        }
    }
}
