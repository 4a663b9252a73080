/*
 * Builds the whole quest list once, inside a static constructor, as one QuestDef per quest. Each
 * QuestDef holds the offering trader, its texts, the objective steps in order, the items handed
 * out on accept and the fixed rewards. Quests form per-trader chains through PreReqId, and many
 * steps send the player to another trader by TargetTrader, so these id strings are
 * cross-references that must match exactly. After every quest is added, a loop looks up each
 * quest's owner in TraderRegistry and appends one biome shard reward unless the owner is missing
 * or legendary. Only then is the list stored in All.
 */
using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Models;

namespace ImmersiveTrader.Quests
{
    internal static partial class QuestCatalog
    {

        /// <summary>
        /// The runtime runs this once, before the first access to any static member of
        /// QuestCatalog, and blocks other threads until it finishes, so the body needs no locking.
        /// Any exception thrown here, for example from TraderRegistry during the shard loop at the
        /// end, leaves the type unusable. Every later access to QuestCatalog then throws
        /// TypeInitializationException, so one bad lookup disables every quest, not just one.
        /// </summary>
        static QuestCatalog()
        {
            // Quests are collected in this local list and assigned to All only at the end, so All
            // is filled in one step after the shard loop has run. The list keeps insertion order,
            // which here groups quests by trader and, within a trader, by chain position. Nothing
            // in this constructor checks for duplicate Ids or for a PreReqId that names no quest,
            // so a typo in either compiles and runs without complaint.
            List<QuestDef> all = new List<QuestDef>();

            // Opens the midka chain: with no PreReqId set, no earlier quest gates it. Objectives
            // run in list order: a Marker, a ReachNear with Radius 50 and Observe 30, a Pickup of
            // IT_MidkaSupplies, then a TurnIn whose Needs ask for that one crate. The same item id
            // is handed out again by GiveOnAccept in midka_q2 and midka_q3 and required by later
            // steps of both, so renaming it means editing every occurrence together. Rewards lists
            // one Coins entry here; the loop after the last quest may add a shard, giving two
            // entries.
            all.Add(new QuestDef
            {
                Id = "midka_q1_supplies",
                TraderId = "midka",
                Title = "For a Darker Day",
                Description =
                    "Friend, I need a favor. A serious one this time.\n\n" +
                    "Years ago, during the war, I hid a crate of medical supplies in the Black Forest. " +
                    "Bandages, herbs, salves... enough to keep a few stubborn warriors alive when common sense had already failed them. " +
                    "I buried it away for a darker day.\n\n" +
                    "Well, that darker day has come.\n\n" +
                    "My old friend Miki Ninety is fighting trolls again and he needs those supplies. " +
                    "Why Miki Ninety, you ask? Ah! That's a story! They say he once killed ninety warriors with a single arrow. Ninety! One arrow! " +
                    "And the man has been cross-eyed since birth! Nobody knows which of the ninety he was actually aiming at.\n\n" +
                    "He went off to continue his war against the trolls, and knowing Miki, he'll need every bandage in that crate.\n\n" +
                    "I marked the old hiding place on your map. Look for a ruined stone house in the Black Forest. " +
                    "The supplies should still be there... unless the Greydwarfs have learned medicine.",

                LostEndText = Tr.T("You found the old hiding place, I believe you. But where is the crate? I cannot accept this without it. I want my crate back."),

                Objectives =
                {
                    // Find Marker
                    new ObjectiveDef { Text = Tr.T("Search for Midka's old hiding place"), Kind = ObjectiveKind.Marker, Radius = 50f },
                    

                    // Find ruined stone house
                    new ObjectiveDef { Text = Tr.T("Find the ruined stone house"), Kind = ObjectiveKind.ReachNear, Radius = 50f, Observe = 30f },
                    
                    // Find crate
                    new ObjectiveDef { Text = Tr.T("Search the building for Midka's medical supplies"), Kind = ObjectiveKind.Pickup, Item = "IT_MidkaSupplies", Radius = 50f },
                    
                    // Return Turn In
                    new ObjectiveDef { Text = Tr.T("Return to Midka with the crate"),Kind = ObjectiveKind.TurnIn, Needs = { new RewardDef("IT_MidkaSupplies", 1) } },
                },
                
                Rewards =
                {
                    new RewardDef("Coins", 100)
                },

                ProgressText = "The crate should be somewhere around that old stone house in the Black Forest. I hid it well. War teaches you that much.",
                CompleteText = "You found it! Still sealed too. Good. Very good.\n\nLet me look after it for now. Miki will need it more than I do, and knowing him, probably sooner rather than later. I will hand it back when you set out to find him."
            });

            // Gated by PreReqId midka_q1, which must equal the first quest's Id character for
            // character. GiveOnAccept puts one IT_MidkaSupplies in hand at accept time, and the
            // final TurnIn needs both that crate and IT_MikiLetter. The letter comes from the
            // Pickup step and is the subject of the ReadLetter step right after it. The
            // Requirements entry is display text only and names no item id. LostText and
            // LostEndText are both set here, while midka_q1 sets only LostEndText. Three fixed
            // rewards are listed; the shard loop may append a fourth.
            all.Add(new QuestDef
            {
                Id = "midka_q2_miki",
                TraderId = "midka",
                Title = Tr.T("Ninety to One"),
                PreReqId = "midka_q1_supplies",
                Description =
                    Tr.T("Now about Miki.\n\n" +
                    "He left early this morning. Said he had found the troll responsible for what happened to his friend Troldad and that he was going to settle the matter personally.\n\n" +
                    "You know Troldad, yes? Miki always had a soft spot for him. When he heard how the trolls treated the poor bastard, he decided the entire species had offended him personally.\n\n" +
                    "Take the medical supplies and find Miki. He was tracking a troll toward one of their caves in the Black Forest.\n\n" +
                    "And don't worry too much. This is Miki Ninety we're talking about! Ninety warriors with one arrow! Cross-eyed!\n\n" +
                    "What could possibly go wrong?"),

                LostText = Tr.T("You are out there without the crate. Those supplies were meant for Miki, not for the forest floor. I want the crate back."),

                LostEndText = Tr.T("Thank you for finding Miki. It is a shame it had to end in that form.\n\nBut you do not have his crate, so I cannot accept this quest. I want the crate back."),

                Requirements =
                {
                    Tr.T("A way past a 2-star Troll (fight it or outrun it)")
                },

                GiveOnAccept =
                {
                    new RewardDef("IT_MidkaSupplies", 1)
                },

                Objectives =
                {
                    new ObjectiveDef { Text = Tr.T("Go find Miki Ninety"), Kind = ObjectiveKind.Marker, Radius = 60f },
                    new ObjectiveDef { Text = Tr.T("Look for the Troll Cave"), Kind = ObjectiveKind.ReachNear, Radius = 60f, Observe = 25f },
                    new ObjectiveDef { Text = Tr.T("Enter the Troll Cave and find Miki"), Kind = ObjectiveKind.EnterDungeon, Radius = 60f },
                    new ObjectiveDef { Text = Tr.T("Look for Miki"), Kind = ObjectiveKind.Pickup, Item = "IT_MikiLetter", Radius = 60f },
                    new ObjectiveDef { Text = Tr.T("Read Miki Ninety's letter"), Kind = ObjectiveKind.ReadLetter },
                    new ObjectiveDef { Text = Tr.T("Return to Midka with the letter and medical supplies"), Kind = ObjectiveKind.TurnIn, Needs =
                    {
                        new RewardDef("IT_MikiLetter", 1),
                        new RewardDef("IT_MidkaSupplies", 1)
                    } }
                },

                Rewards =
                {
                    new RewardDef("Coins", 50),
                    new RewardDef("IT_Clay", 1),
                    new RewardDef("Upgrader0Weapon", 1)
                },

                ProgressText = Tr.T("Find Miki and give him the supplies. Look for the troll cave I marked. If you hear shouting, arrows, or someone loudly explaining how good an archer he is, you're probably close."),

                CompleteText = Tr.T("...He's dead?\nThe troll ate him?\nAnd this is his letter?\n...\nTypical Miki. Even dying wasn't enough to stop him from boasting about his aim.\n\nGive me the letter. And the crate too. He certainly won't be needing the bandages anymore.\n\nRest well, you cross-eyed lunatic.")
            });

            // Gated by midka_q2. It hands the crate out again through GiveOnAccept and then sends
            // it to another trader. The Gather and the Deliver both need the crate plus 10
            // Raspberry, 10 Mushroom and 2 Thistle. The Deliver targets rudy_warg, the same string
            // the rudy quests use as TraderId. The closing TurnIn back at midka has no Needs, so
            // the only step that lists goods for hand-over is the Deliver. LostText is set but
            // LostEndText is not. Rewards: 100 coins, three IT_SunflowerSeeds and one
            // Upgrader0Armor.
            all.Add(new QuestDef
            {
                Id = "midka_q3_rudy",
                TraderId = "midka",
                Title = Tr.T("Someone Who Can Still Use Them"),
                PreReqId = "midka_q2_miki",
                Description =
                    Tr.T("I've been looking at that crate since you left.\n\n" +
                    "Bandages, salves, herbs... I packed all of it for a man who is now bones in a troll cave.\n\n" +
                    "No point letting good medicine gather dust because I feel sentimental.\n\n" +
                    "Take the crate to Rudy Warg. He hunts trolls too, though unlike Miki he usually remembers that trolls can hit back.\n\n" +
                    "And while you're at it, take him ten raspberries, ten mushrooms and two thistle from me. He says they come in handy against the greedy trolls. Nothing lures a glutton like a snack.\n\n" +
                    "Rudy will put these supplies to better use than either of us. Give them to him, then come back and tell me they arrived safely."),

                LostText = Tr.T("Rudy Warg is waiting for those supplies and you carry nothing for him. I cannot count this without the crate. I want it back."),

                ProgressText = Tr.T("Take the medical supplies to Rudy Warg, along with ten raspberries, ten mushrooms and two thistle. He spends enough time hunting trolls that I'm sure he'll eventually need every last bandage."),

                CompleteText = Tr.T("Good. Rudy has them? Then Miki's preparations weren't entirely wasted after all.\n\nMedicine belongs with the living. The dead have very little use for bandages."),

                GiveOnAccept =
                {
                    new RewardDef("IT_MidkaSupplies", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // This Gather lists the same four Needs as the Deliver two steps later.
                        // Each Gather in this list is paired like this with a later Deliver or
                        // TurnIn that holds an identical list, so a changed count has to be
                        // changed in both. Here the entries add up to 23 items: 1 crate, 10
                        // raspberries, 10 mushrooms and 2 thistle, which are the numbers written
                        // in Description and ProgressText. The GoToTrader and Deliver both name
                        // rudy_warg. Radius 25 on the GoToTrader is the value every GoToTrader in
                        // this list uses.
                        Text = Tr.T("Gather supplies and a crate for Rudy"),
                        Kind = ObjectiveKind.Gather,
                        Needs =
                        {
                            new RewardDef("IT_MidkaSupplies", 1),
                            new RewardDef("Raspberry", 10),
                            new RewardDef("Mushroom", 10),
                            new RewardDef("Thistle", 2)
                        }
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Take the supplies and gifts to Rudy Warg"),
                        Kind = ObjectiveKind.GoToTrader,
                        TargetTrader = "rudy_warg",
                        Radius = 25f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Give them to Rudy Warg"),
                        Kind = ObjectiveKind.Deliver,
                        TargetTrader = "rudy_warg",
                        Needs =
                        {
                            new RewardDef("IT_MidkaSupplies", 1),
                            new RewardDef("Raspberry", 10),
                            new RewardDef("Mushroom", 10),
                            new RewardDef("Thistle", 2)
                        },
                        Dialogue = Tr.T(
                            "Midka sent this?\n" +
                            "Hmph. Miki's supplies. Heard what happened.\n" +
                            "Man talked too much, shot too much and apparently stood too close to trolls.\n\n" +
                            "Berries, mushrooms and thistle too? Good bait for the greedy ones. I'll put them to use.\n\n" +
                            "I'll use the rest as well. Tell Midka they won't go to waste."
                        )
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Return to Midka"),
                        Kind = ObjectiveKind.TurnIn
                    }
                },

                Rewards =
                {
                    new RewardDef("Coins", 100),
                    new RewardDef("IT_SunflowerSeeds", 3),
                    new RewardDef("Upgrader0Armor", 1)
                }
            });

            // Gated by midka_q3. It has no GiveOnAccept, LostText or Requirements, so the player
            // supplies every item. The counts in Description, ProgressText and both objectives
            // agree: 10 Raspberry, 10 Mushroom, 5 Dandelion and 3 LeatherScraps, 28 items in all.
            // Rewards has three entries before the shard loop runs: 175 coins, three
            // IT_MugwortSeeds and one Upgrader0Weapon.
            all.Add(new QuestDef
            {
                Id = "midka_q4_matcha",
                TraderId = "midka",
                Title = Tr.T("Midka's Yerba"),
                PreReqId = "midka_q3_rudy",
                Description =
                    Tr.T("Enough war stories. All this talk of trolls, dead archers and old supplies has made me thirsty.\n\n" +
                    "I want my yerba.\n\n" +
                    "Not just any brew. Yerba mate. My way.\n\n" +
                    "People tell me that what I make technically isn't yerba mate. Those people are welcome to brew their own.\n\n" +
                    "Bring me ten raspberries, ten mushrooms, five dandelions and three leather scraps.\n\n" +
                    "Yes, leather scraps.\n\n" +
                    "No, you may not ask why.\n\n" +
                    "A healer is entitled to some professional secrets."),

                ProgressText = Tr.T("Ten raspberries, ten mushrooms, five dandelions and three leather scraps.\n" +
                "And before you ask again: yes, the leather is necessary."),

                CompleteText = Tr.T("Perfect. Berries, mushrooms, dandelions... and the leather.\n\n" +
                "You see? A balanced recipe.\n\n" +
                "One day I'll explain what the leather is for.\n\n" +
                "Today is not that day."),

                Rewards =
                {
                    new RewardDef("Coins", 175),
                    new RewardDef("IT_MugwortSeeds", 3),
                    new RewardDef("Upgrader0Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // A two-step Gather and TurnIn pair with identical Needs. Entries reach
                        // Needs through the collection initializer. That initializer calls Add on
                        // the collection the ObjectiveDef already holds rather than assigning a
                        // new one, so ObjectiveDef has to create Needs itself. The same holds for
                        // Objectives and Rewards on QuestDef. Item ids such as LeatherScraps are
                        // plain strings, so a misspelling compiles without complaint.
                        Text = Tr.T("Collect the ingredients for Midka"),
                        Kind = ObjectiveKind.Gather,
                        Needs =
                        {
                            new RewardDef("Raspberry", 10),
                            new RewardDef("Mushroom", 10),
                            new RewardDef("Dandelion", 5),
                            new RewardDef("LeatherScraps", 3)
                        }
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring the ingredients to Midka"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs =
                        {
                            new RewardDef("Raspberry", 10),
                            new RewardDef("Mushroom", 10),
                            new RewardDef("Dandelion", 5),
                            new RewardDef("LeatherScraps", 3)
                        }
                    }
                }
            });

            // Gated by midka_q4. No quest in this list names midka_q5_ectoplasm as its PreReqId,
            // so it ends the midka chain. midka still appears later as a TargetTrader in ylva_02
            // and tyrron_06. No MinReputation or LockedText is set. Rewards: 250 coins and one
            // Upgrader0Armor, plus any shard the loop appends.
            all.Add(new QuestDef
            {
                Id = "midka_q5_ectoplasm",
                TraderId = "midka",
                Title = Tr.T("Medicine for the Dead"),
                PreReqId = "midka_q4_matcha",
                Description =
                    Tr.T("I've been thinking about something. Dangerous habit, I know.\n\n" +
                    "Ghosts.\n\n" +
                    "They appear in old burial chambers and ruins, they pass through walls, they glow, they scream, and somehow they continue existing despite the fairly serious medical condition of being dead.\n\n" +
                    "There must be something holding them together. Ectoplasm, spirit residue, whatever you want to call it.\n\n" +
                    "And if something can keep a corpse moving long after the body has failed... perhaps, in very small doses, it could teach us something about keeping living people alive.\n\n" +
                    "Or it could make my patients glow and scream.\n\n" +
                    "Science requires sacrifice. Preferably someone else's.\n\n" +
                    "I've heard of strange activity in an old Black Forest dungeon. Go there, find the source and bring me three samples of ectoplasm."),

                ProgressText = Tr.T("Three samples of ectoplasm. Look inside the dungeon I marked.\n" +
                "And try not to become one of the specimens."),

                CompleteText = Tr.T("By the gods... look at this. It moves even when the bottle is still.\n" +
                "Cold too. Very cold.\n\n" +
                "I have absolutely no idea whether this will revolutionize medicine or kill the first person I test it on.\n\n" +
                "Which means we're making progress.\n\n" +
                "You did well. Keep your distance while I experiment."),

                Rewards =
                {
                    new RewardDef("Coins", 250),
                    new RewardDef("Upgrader0Armor", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // Steps run Marker, ReachNear, EnterDungeon, KillTracked, Gather, TurnIn.
                        // The KillTracked is the only objective in this list with TrackKeys. Its
                        // three keys, g0, g1 and g2, are added one by one through the collection
                        // initializer, and no Spawns list is given for that step here. The Gather
                        // and TurnIn both ask for three Ectoplasm, the count named in Description
                        // and ProgressText. The Marker uses Radius 60, and the ReachNear uses
                        // Radius 60 with Observe 25.
                        Text = Tr.T("Search for the haunted dungeon"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 60f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Find the Black Forest dungeon"),
                        Kind = ObjectiveKind.ReachNear,
                        Radius = 60f,
                        Observe = 25f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Enter the dungeon"),
                        Kind = ObjectiveKind.EnterDungeon
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Kill the paranormal entities"),
                        Kind = ObjectiveKind.KillTracked,
                        TrackKeys = { "g0", "g1", "g2" }
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Collect ectoplasm"),
                        Kind = ObjectiveKind.Gather,
                        Needs =
                        {
                            new RewardDef("Ectoplasm", 3)
                        }
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Return to Midka with the ectoplasm"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs =
                        {
                            new RewardDef("Ectoplasm", 3)
                        }
                    }
                }
            });

            // Opens the troldad chain with no PreReqId. It is a plain fetch: no GiveOnAccept, no
            // LostText, and one fixed reward of 100 coins, to which the loop after the list may
            // add a shard for troldad's biome. This chain's Ids use a numbered form,
            // troldad_01_..., while midka's use q-numbers. Nothing here parses Ids; they only have
            // to match the PreReqId strings of the next quests, as troldad_02 does.
            all.Add(new QuestDef
            {
                Id = "troldad_01_jackies_supper",
                TraderId = "troldad",
                Title = Tr.T("Jackie's Supper"),

                Description =
                    Tr.T("Sit down, friend. Mind the dog. That is Jackie, and he is not happy.\n\n" +
                    "Jackie only eats boar. Not deer, not fish, not the nice stew I make. Boar. He has been sitting by that empty bowl since dawn, staring at me. I don't like the way he is staring. He has a very good nose, that dog, and he is not shy about telling me I am useless.\n\n" +
                    "I wasn't always like this, you know. I was a big troll once, with a clan and a name people feared. Then came the stroke, and now I am small, and half of what I knew is fog. But Jackie never forgot me. So I will not let him go hungry.\n\n" +
                    "Bring me fresh boar meat. Enough for a proper supper. Before he decides I am the supper."),

                ProgressText =
                    Tr.T("Still staring. Still waiting. Boar meat, friend. Fresh."),

                CompleteText =
                    Tr.T("Ha! Look at him eat. That is the first time today he has looked at me like a friend."),

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // Six RawMeat are required twice, once by the Gather and again by the
                        // TurnIn, and both lists must stay at the same count. Description and
                        // ProgressText never state a number, so the six lives only in these two
                        // objectives.
                        Text = Tr.T("Gather fresh boar meat for Jackie"),
                        Kind = ObjectiveKind.Gather,
                        Needs = { new RewardDef("RawMeat", 6) }
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring the meat to Troldad before Jackie loses patience"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("RawMeat", 6) }
                    }
                },

                Rewards =
                {
                    new RewardDef("Coins", 100)
                }
            });

            // Gated by troldad_01. It sets LostText together with LostSaid = true. Each quest in
            // this list that sets LostSaid also sets LostText: troldad_02 to troldad_06, rudy_03,
            // rudy_06 and grimvald_q1. The satchel is not given on accept; it comes only from the
            // Inspect step's GiveItem, and the TurnIn needs one IT_Satchel. Rewards: 50 coins,
            // three IT_SunflowerSeeds and one Upgrader0Weapon.
            all.Add(new QuestDef
            {
                Id = "troldad_02_dog_knows",
                TraderId = "troldad",
                Title = Tr.T("The Dog Knows"),

                PreReqId = "troldad_01_jackies_supper",

                Description =
                    Tr.T("After supper Jackie ran off, sniffed, dug, came back. Ran off again. Again and again. I think I know what he smells. My old satchel.\n\n" +
                    "I hid it somewhere in the Meadows when I was young. A boy's treasure box, you could say, though I was never much of a boy. But since the stroke, that place is only fog in my head. I can see a rock, a tree, a feeling. Nothing I could walk to.\n\n" +
                    "Jackie remembers better than I do. He remembers everything that smells of me. So I want you to follow him. Find the spot where he first dug, then follow the scent from there. Dogs are honest that way. They don't forget what matters.\n\n" +
                    "And when you find the satchel, dig it up gently. There are things in there I'd like to see again."),

                ProgressText =
                    Tr.T("Trust the dog's nose. Mine forgot long ago."),

                CompleteText =
                    Tr.T("My satchel... I can smell my childhood on it. Good dog. Good friend."),

                LostText =
                    Tr.T("You came back without my satchel. Go and look for it. If it is lost for good, you will have to do this task again."),
                LostSaid = true,

                Rewards =
                {
                    new RewardDef("Coins", 50),
                    new RewardDef("IT_SunflowerSeeds", 3),
                    new RewardDef("Upgrader0Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // Two Trail steps in a row: the first with Count 1 and TrailFrom 0, the
                        // second with Count 5 and TrailFrom 1. Both use Radius 20, Look pawsglow
                        // and Investigate. The Inspect step that follows gives IT_Satchel through
                        // GiveItem and has no SiteKey, Search or NeedItem; its Prompt is the
                        // interaction label. The TurnIn then needs exactly that one IT_Satchel, so
                        // GiveItem here and the Needs entry below must name the same id.
                        Text = Tr.T("Find where Jackie started digging"),
                        Kind = ObjectiveKind.Trail,
                        Count = 1,
                        TrailFrom = 0,
                        Radius = 20f,
                        Look = "pawsglow",
                        Investigate = true
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Follow the scent Jackie picked up"),
                        Kind = ObjectiveKind.Trail,
                        Count = 5,
                        TrailFrom = 1,
                        Radius = 20f,
                        Look = "pawsglow",
                        Investigate = true
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Dig up Troldad's old satchel"),
                        Kind = ObjectiveKind.Inspect,
                        Look = "satchel",
                        Prompt = Tr.T("Dig up the satchel"),
                        GiveItem = "IT_Satchel"
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring the satchel back to Troldad"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("IT_Satchel", 1) }
                    }
                }
            });

            // Gated by troldad_02, with a LostText that names both items the TurnIn needs. Rewards
            // carry four entries: 100 coins, one IT_Clay, three IT_MugwortSeeds and one
            // Upgrader0Armor. That is the longest fixed reward list in the troldad chain before
            // any shard is appended.
            all.Add(new QuestDef
            {
                Id = "troldad_03_clan_remains",
                TraderId = "troldad",
                Title = Tr.T("What Remains of the Clan"),

                PreReqId = "troldad_02_dog_knows",

                Description =
                    Tr.T("These things in the satchel... they remind me where my clan lived.\n\n" +
                    "After the stroke they called me weak. Broken. A troll who couldn't lift a tree is no troll at all, they said. Then they threw me out. I walked a long way before I stopped being angry, and a longer way before I stopped being sad.\n\n" +
                    "There was an old stone house in the Black Forest, about five hundred paces from here. We kept watch from it, once. Maybe something of them is still there. A sign. A scrap. Anything.\n\n" +
                    "But the greydwarfs love old stone, friend. They will have made it theirs. Clear them out, and then look around the camp. I want to know what is left of the people who called me weak."),

                ProgressText =
                    Tr.T("The stone house. Greydwarfs love old stone. Be careful."),

                CompleteText =
                    Tr.T("The clan sign... and the hide. So this is all that is left of them. And they called me the weak one."),

                LostText =
                    Tr.T("You came back without the clan sign and the hide. Go and look for them. If they are lost for good, you will have to do this task again."),
                LostSaid = true,

                Rewards =
                {
                    new RewardDef("Coins", 100),
                    new RewardDef("IT_Clay", 1),
                    new RewardDef("IT_MugwortSeeds", 3),
                    new RewardDef("Upgrader0Armor", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // Objectives: Marker, KillGroup, two Inspects, TurnIn. The KillGroup
                        // carries its own Spawns, six entries over three creature names. It also
                        // has an AnyKills list with the same three names, the only objective here
                        // with AnyKills. It sets Wake 15, SpawnMin 18 and SpawnMax 30, and
                        // SpawnMin sits below SpawnMax, as in every such pair in this list. The
                        // KillGroup uses SiteKey t, while the two Inspects use site2 and site3,
                        // each with Search and its own GiveItem. Those two items are the TurnIn's
                        // two Needs.
                        Text = Tr.T("Search the Black Forest for the stone house Troldad remembers"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 50f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Drive the Greydwarfs out of the ruins"),
                        Kind = ObjectiveKind.KillGroup,
                        SiteKey = "t",
                        Radius = 40f,
                        Wake = 15f,
                        SpawnMin = 18f,
                        SpawnMax = 30f,
                        AnyKills = {"Greydwarf", "Greydwarf_Shaman", "Greydwarf_Elite"},
                        Spawns =
                        {
                            new SpawnDef("Greydwarf", 2, 1),
                            new SpawnDef("Greydwarf_Shaman", 1, 1),
                            new SpawnDef("Greydwarf_Elite", 1, 1),
                            new SpawnDef("Greydwarf", 2, 2),
                            new SpawnDef("Greydwarf_Shaman", 1, 2),
                            new SpawnDef("Greydwarf_Elite", 1, 2)
                        }
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Find the clan sign"),
                        Kind = ObjectiveKind.Inspect,
                        SiteKey = "site2",
                        Look = "sign",
                        Search = true,
                        Prompt = Tr.T("Take the clan sign"),
                        GiveItem = "IT_ClanSign"
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Find the torn hide"),
                        Kind = ObjectiveKind.Inspect,
                        SiteKey = "site3",
                        Look = "hide",
                        Search = true,
                        Prompt = Tr.T("Take the torn hide"),
                        GiveItem = "IT_TornHide"
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Tell Troldad what remains of his clan"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs =
                        {
                            new RewardDef("IT_ClanSign", 1),
                            new RewardDef("IT_TornHide", 1)
                        }
                    }
                }
            });

            // Gated by troldad_03, with LostText and LostSaid set. The only quest item,
            // IT_JackieToy, comes from the Inspect step, and the TurnIn needs one. Rewards: 175
            // coins, three IT_FoxgloveFlowers and one Upgrader0Weapon.
            all.Add(new QuestDef
            {
                Id = "troldad_04_lost_toy",
                TraderId = "troldad",
                Title = Tr.T("Jackie's Lost Toy"),

                PreReqId = "troldad_03_clan_remains",

                Description =
                    Tr.T("Jackie lost his toy.\n\n" +
                    "He carried it everywhere, slept next to it, growled at anyone who touched it. Me included. It is an ugly little thing. I don't even remember where it came from. But he loved it.\n\n" +
                    "Last time he still had it, we were walking past the abandoned houses in the Meadows. He sat down in one of them for a long while, and I thought he was only tired. Now he whines at the door every night and won't sleep.\n\n" +
                    "A dog who cannot sleep is a dog who cannot eat, and a dog who cannot eat... well, you know how that ends. Check the old houses. Find his toy and bring it back."),

                ProgressText =
                    Tr.T("He hasn't slept. Just whines at the door. Check the old houses."),

                CompleteText =
                    Tr.T("There it is! Look at him. Don't reach for it now, he will take your hand."),

                LostText =
                    Tr.T("You came back without Jackie's toy. Go and look for it. If it is lost for good, you will have to do this task again."),
                LostSaid = true,

                Rewards =
                {
                    new RewardDef("Coins", 175),
                    new RewardDef("IT_FoxgloveFlowers", 3),
                    new RewardDef("Upgrader0Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // Here the Trail comes first and the Marker second, the reverse of the
                        // Marker-then-Trail order in troldad_05, rudy_02 and rudy_05. The Trail
                        // has Count 5, TrailFrom 0, Radius 20, Look pawsglow and Investigate, the
                        // same Look as both trail steps of troldad_02. The Inspect sets Search but
                        // no SiteKey, unlike the Inspects of troldad_03, and gives IT_JackieToy.
                        Text = Tr.T("Think like a dog, find his tracks"),
                        Kind = ObjectiveKind.Trail,
                        Count = 5,
                        TrailFrom = 0,
                        Radius = 20f,
                        Look = "pawsglow",
                        Investigate = true
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Search the abandoned houses where Jackie wandered"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 50f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Find Jackie's lost toy"),
                        Kind = ObjectiveKind.Inspect,
                        Look = "toy",
                        Search = true,
                        Prompt = Tr.T("Pick up the toy"),
                        GiveItem = "IT_JackieToy"
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Return the toy before Jackie growls at someone else"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("IT_JackieToy", 1) }
                    }
                }
            });

            // Gated by troldad_04. GiveOnAccept hands over one IT_Figurine, which is the NeedItem
            // of the fourth objective. The closing TurnIn has no Needs, so the figurine is asked
            // for at the placing step and not at the turn-in. LostText names that figurine.
            // Rewards: 250 coins and one Upgrader0Armor.
            all.Add(new QuestDef
            {
                Id = "troldad_05_former_home",
                TraderId = "troldad",
                Title = Tr.T("Where Troldad Once Lived"),

                PreReqId = "troldad_04_lost_toy",

                Description =
                    Tr.T("One more thing, friend, and then I will stop asking.\n\n" +
                    "I don't remember where I lived before they exiled me. Only that it was near the clan ruins. A house, or a cave, I cannot even tell you which. A place that was mine.\n\n" +
                    "Find it. And leave this figurine there. A small thing, but then something of who I was will stay where I was. Even if nobody remembers it. Even if I never do."),

                ProgressText =
                    Tr.T("Near the ruins. Somewhere. My memory stops there."),

                CompleteText =
                    Tr.T("So that is what is left. Thank you. Now that place remembers me, even if I don't remember it."),

                LostText =
                    Tr.T("You came back without my figurine. Go and look for it. If it is lost for good, you will have to do this task again."),
                LostSaid = true,

                GiveOnAccept =
                {
                    new RewardDef("IT_Figurine", 1)
                },

                Rewards =
                {
                    new RewardDef("Coins", 250),
                    new RewardDef("Upgrader0Armor", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // A Marker with Radius 20, the smallest Marker radius in this list, then a
                        // Trail of Count 3 with Look campglow and Spacing 25, the only objective
                        // that sets Spacing. Two Inspect steps follow, both with SiteKey site and
                        // Search. The first has Look homeglow and KeepObject and gives nothing.
                        // The second has Look figurine, NeedItem IT_Figurine and Persist, the only
                        // objective here with Persist.
                        Text = Tr.T("Return to the grounds of Troldad's old clan"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 20f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Search the area for signs of Troldad's old life"),
                        Kind = ObjectiveKind.Trail,
                        Count = 3,

                        TrailFrom = 0,
                        Radius = 20f,
                        Look = "campglow",

                        Spacing = 25f,
                        Investigate = true
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Find the remains of Troldad's old home"),
                        Kind = ObjectiveKind.Inspect,
                        SiteKey = "site",
                        Look = "homeglow",
                        Search = true,
                        Prompt = Tr.T("Look through the remains"),
                        KeepObject = true
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Leave the figurine where Troldad once lived"),
                        Kind = ObjectiveKind.Inspect,
                        SiteKey = "site",
                        Look = "figurine",
                        Search = true,
                        Prompt = Tr.T("Place the figurine"),
                        NeedItem = "IT_Figurine",
                        Persist = true
                    },             

                    new ObjectiveDef
                    {
                        Text = Tr.T("Tell Troldad what is left of his home"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // Gated by troldad_05 and by MinReputation 4. Each quest here that sets MinReputation
            // sets it to 4 and also sets LockedText. GiveOnAccept hands over one IT_TroldadRecipe,
            // which the Deliver to grimvald needs. Rewards: 350 coins, one IT_OysterMycelium and
            // one Upgrader1Weapon.
            all.Add(new QuestDef
            {
                Id = "troldad_06_fish_recipe",
                TraderId = "troldad",
                Title = Tr.T("A Dish Worth Carrying"),
                MinReputation = 4,
                LockedText = Tr.T("You have helped me a great deal, more than I can say. But I do not trust you quite enough yet to put this one in your hands. Come back when we know each other better."),

                PreReqId = "troldad_05_former_home",

                Description =
                    Tr.T("You knelt in the ashes of a place you never knew. Do you understand what that is worth to an old troll?\n\n" +
                    "Jackie has not left my side all morning. That means something. Do not tell him I said so.\n\n" +
                    "There is a man in the Black Forest, a friend from the days before the clan fell. Grimvald. A fisherman. He smells of kelp, talks about nothing but the sea, and cannot cook a fish to save his life. I would walk to him myself, but my legs remember that forest too well.\n\n" +
                    "Here is my mother's fish stew. Written down the old way, with a smear of berries in the corner. Take it to him. Show yourself too, so he can see who found my home. Tell him an old troll is still breathing, and still owes him a barrel."),

                ProgressText =
                    Tr.T("Grimvald, in the Black Forest. The one who reeks of kelp. Put the recipe in his hand and make him read it twice before he touches a pan."),

                CompleteText =
                    Tr.T("He read it twice? And then he said nothing for a long time? Good. That means it reached him. A fisherman who goes quiet over a recipe has understood it.\n\nTake this. It is not much. Neither was the stew."),

                LostText =
                    Tr.T("You came back without my recipe. Go and look for it. If it is lost for good, you will have to do this task again."),
                LostSaid = true,

                GiveOnAccept =
                {
                    new RewardDef("IT_TroldadRecipe", 1)
                },

                Rewards =
                {
                    new RewardDef("Coins", 350),
                    new RewardDef("IT_OysterMycelium", 1),
                    new RewardDef("Upgrader1Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // A GoToTrader and then a Deliver, both with TargetTrader grimvald, the id
                        // the grimvald_ quests use as TraderId, so this step sends the player to
                        // another chain's trader. The Deliver needs one IT_TroldadRecipe and
                        // carries Dialogue, the reply text for that hand-over. It sets no
                        // GiveItem. The final TurnIn to troldad has no Needs.
                        Text = Tr.T("Take the recipe to Grimvald, the fisherman of the Black Forest"),
                        Kind = ObjectiveKind.GoToTrader,
                        TargetTrader = "grimvald",
                        Radius = 25f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Give Troldad's recipe to Grimvald"),
                        Kind = ObjectiveKind.Deliver,
                        TargetTrader = "grimvald",
                        Needs =
                        {
                            new RewardDef("IT_TroldadRecipe", 1)
                        },
                        Dialogue = Tr.T(
                            "Troldad sent you? Troldad? The big grey one, with the hands like two boards? He is alive?\n\n" +
                            "Hm. A recipe. In his own hand. Fish, berries, and a pinch of troll patience. Fish and berries, of course. For forty years I put salt on everything and he was sitting on the answer.\n\n" +
                            "Tell him the barrel is forgiven. Tell him I will make it for the feast. And tell him he still stinks like a wet dog, wherever he is.")
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Return to Troldad with Grimvald's answer"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // Opens the rudy_warg chain with no PreReqId. The Id says hunters_stock while the
            // Title speaks of nests; only the Id string matters, because rudy_02's PreReqId links
            // to it. No item changes hands: the quest is a DestroyNests count followed by a TurnIn
            // with no Needs. Rewards: 150 coins and three IT_MugwortSeeds.
            all.Add(new QuestDef
            {
                Id = "rudy_01_hunters_stock",
                TraderId = "rudy_warg",
                Title = Tr.T("Cutting the Nests"),
                
                Description =
                    Tr.T("Sit. Not there, that is where the dog sleeps... no. Never mind. Listen.\n\n" +
                    "A good hunter starts the hunt before he leaves camp, and mine is going badly. Every game trail within a day's walk smells of greydwarf. The pines are crawling with them, and they keep coming because something keeps feeding them. Nests. Rotten piles of sticks and mud where the little beasts breed like rats.\n\n" +
                    "You cannot stalk a stag with a pack of greydwarfs chewing your boots. So we thin the pack where it starts. Find three nests in the Black Forest and tear them down.\n\n" +
                    "I won't mark them for you. A hunter finds his own prey. Look where the trees crowd close, listen for the chatter, follow the mess they leave. Three nests. Then come and tell me the woods are quieter."),
                
                ProgressText =
                    Tr.T("Three nests, friend. Look where the trees crowd together and the ground is trampled. A hunter reads the forest, he doesn't wait for it to introduce itself."),
                
                CompleteText =
                    Tr.T("Quiet. Hear that? Nothing chattering. That is the sound of a forest ready to be hunted. Well done."),
                
                Rewards =
                {
                    new RewardDef("Coins", 150),
                    new RewardDef("IT_MugwortSeeds", 3)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // DestroyNests with Count 3 and Biome BlackForest. Biome values are plain
                        // strings. BlackForest is spelled the same way in rudy_04's second
                        // BirdKill, and Meadows and Mistlands appear elsewhere, so new entries
                        // should copy those spellings. Count 3 matches the three nests in
                        // Description and ProgressText. No Radius or SiteKey is set on this step.
                        Text = Tr.T("Tear down the greydwarf nests in the Black Forest"),
                        Kind = ObjectiveKind.DestroyNests,
                        Count = 3,
                        Biome = "BlackForest"
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Tell Rudy the woods are quieter"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // Gated by rudy_01. No item is given on accept or named in any Needs. The steps end at
            // an Inspect with no GiveItem and a TurnIn with no Needs. Rewards list four entries:
            // 50 coins, three IT_FoxgloveFlowers, one IT_OysterMycelium and one Upgrader1Weapon.
            all.Add(new QuestDef
            {
                Id = "rudy_02_broken_trail",
                TraderId = "rudy_warg",
                Title = Tr.T("The Broken Trail"),

                PreReqId = "rudy_01_hunters_stock",

                Description =
                Tr.T("For three days I followed a big stag. Handsome beast, wide antlers, not a worry in the world. An easy trail, the kind you could follow blindfolded. And then it just stopped.\n\n" +
                "Animals don't vanish. Something scared it, or got it. I won't walk in circles with my pride in my hands, so I'll tell you where I lost it and you read the rest yourself.\n\n" +
                "Look for the signs. Broken branches, scuffed ground, blood on the leaves. Each one points to the next. The forest tells you everything, if you bother to look.\n\n" +
                "Whatever scared that stag is still there at the end of the trail. Be ready for a fight when you find it."),

                ProgressText =
                    Tr.T("Blood, broken branches, antlers. The forest tells you everything if you look."),

                CompleteText =
                    Tr.T("Greydwarfs. Of course. Shame. That stag deserved a better end. And a better hunter."),

                Rewards =
                {
                    new RewardDef("Coins", 50),
                    new RewardDef("IT_FoxgloveFlowers", 3),
                    new RewardDef("IT_OysterMycelium", 1),
                    new RewardDef("Upgrader1Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // After the Marker comes a Trail of Count 5 with Radius 12, Look stag,
                        // Investigate and LockMove. The KillGroup has SiteKey site, Radius 35,
                        // Wake 15 and Look deer, with three Spawns entries: Greydwarf_Elite,
                        // Greydwarf_Shaman and Greydwarf. The Inspect reuses SiteKey site, sets
                        // NoModel, Seconds 5 and LockMove, and has no GiveItem. LockMove appears
                        // on both the Trail and the Inspect.
                        Text = Tr.T("Find where Rudy lost the stag's trail"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 50f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Read the signs the stag left behind"),
                        Kind = ObjectiveKind.Trail,
                        Count = 5,
                        TrailFrom = 0,
                        Radius = 12f,
                        Look = "stag",
                        Investigate = true,
                        LockMove = true
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Clear the Greydwarfs from the clearing"),
                        Kind = ObjectiveKind.KillGroup,
                        SiteKey = "site",
                        Radius = 35f,
                        Wake = 15f,
                        Look = "deer",
                        Spawns =
                        {
                            new SpawnDef("Greydwarf_Elite", 1, 2),
                            new SpawnDef("Greydwarf_Shaman", 1, 2),
                            new SpawnDef("Greydwarf", 5, 2)
                        }
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Examine the fallen stag"),
                        Kind = ObjectiveKind.Inspect,
                        SiteKey = "site",
                        NoModel = true,
                        Prompt = Tr.T("Inspect the stag"),
                        Seconds = 5f,
                        LockMove = true
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Tell Rudy what became of his quarry"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // Rudy-3.: a fly that attracts a greydwarf brute and its friends
            all.Add(new QuestDef
            {
                Id = "rudy_03_bait",
                TraderId = "rudy_warg",
                Title = Tr.T("The Bait"),

                PreReqId = "rudy_02_broken_trail",

                Description =
                    Tr.T("There is a huge Brute that walks the same stretch of forest every night, with a whole pack trailing it like children. I won't chase it around the trees. A good hunter doesn't chase the prey. He makes the prey come to him.\n\n" +
                    "Take this bait. It is a fly, but not one of the ordinary ones, and greydwarfs find it hard to resist. I have chosen a spot where the pack passes and driven a stake into the ground there, with a red banner on top so you cannot miss it, if you look like a hunter and not like a man looking for a market. At night there is a warm light on it.\n\n" +
                    "Hang the bait on the stake. Then step back, crouch low and keep quiet, hold Ctrl and don't move. Count five breaths. They will come.\n\n" +
                    "And when they do, remember that a hunter who runs is only a different kind of prey."),

                ProgressText =
                Tr.T("Set it, step back, wait. Crouch and keep still. Patience kills more beasts than arrows."),

                LostText =
                Tr.T("You came back without my bait. Go and look for it. If it is lost for good, you will have to do this task again."),
                LostSaid = true,

                CompleteText =
                Tr.T("Came right to you, didn't it? That is hunting."),

                GiveOnAccept =
                {
                    new RewardDef("IT_BaitFly", 1)
                },

                Rewards =
                {
                    new RewardDef("Coins", 100),
                    new RewardDef("IT_LavenderFlowers", 3),
                    new RewardDef("Upgrader1Armor", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // The bait from GiveOnAccept, IT_BaitFly, is the NeedItem of the PlaceBait
                        // step. PlaceBait, HideNear and KillGroup all use SiteKey site. The Spawns
                        // for the fight are declared on the HideNear under Group bait, and the
                        // KillGroup names the same Group with no Spawns of its own, so the
                        // identical Group string is what links the two steps. HideNear sets Radius
                        // 25 and Seconds 5, the five breaths of Description. The KillGroup widens
                        // to Radius 80.
                        Text = Tr.T("Search the forest for Rudy's hunting stake"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 50f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Hang the bait on the stake"),
                        Kind = ObjectiveKind.PlaceBait,
                        SiteKey = "site",
                        Prompt = Tr.T("Hang the bait"),
                        NeedItem = "IT_BaitFly",
                        KeepObject = true
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Hide and keep still: sneak"),
                        Kind = ObjectiveKind.HideNear,
                        SiteKey = "site",
                        Radius = 25f,
                        Seconds = 5f,
                        Group = "bait",
                        Spawns =
                        {
                            new SpawnDef("Greydwarf_Elite", 3, 2),
                            new SpawnDef("Greydwarf_Shaman", 2, 2),
                            new SpawnDef("Greydwarf", 5, 2)
                        }
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring down the Brute and its pack"),
                        Kind = ObjectiveKind.KillGroup,
                        SiteKey = "site",
                        Radius = 80f,
                        Group = "bait"
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Report the kill to Rudy Warg"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // Rudy-4.: 3 birds per biome. Meadows first (easy, open), then BlackForest (gets tougher).
            all.Add(new QuestDef
            {
                Id = "rudy_04_no_arrow_wasted",
                TraderId = "rudy_warg",
                Title = Tr.T("No Arrow Wasted"),

                PreReqId = "rudy_03_bait",

                Description =
                    Tr.T("A stag, a troll, a Brute. They fill half your view, and a child could hit them. A bird is another matter. Small, fast, gone at your first mistake.\n\n" +
                    "I don't trust a man's bow until I've seen him hit something that doesn't want to be hit. So show me. Birds over the open Meadows first, where there is nothing to hide behind and nothing to blame. Then in the Black Forest, between the trees, where every branch is a reason to miss.\n\n" +
                    "One arrow, one bird. That is the rule. If you need two, you are practising, not hunting. Bring me the proof of your eye."),

                ProgressText =
                Tr.T("A good archer doesn't need many arrows. He needs the right one."),

                CompleteText =
                Tr.T("Clean shots. You have the eye. Don't let it go to your head."),

                Rewards =
                {
                    new RewardDef("Coins", 175),
                    new RewardDef("IT_Clay", 1),
                    new RewardDef("Upgrader1Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // Two BirdKill steps, each with Count 3, one with Biome Meadows and one
                        // with Biome BlackForest, so six birds in all. They are followed by a
                        // TurnIn with no Needs. No step requires or gives an item. Rewards: 175
                        // coins, one IT_Clay and one Upgrader1Weapon.
                        Text = Tr.T("Bring down birds over the open Meadows"),
                        Kind = ObjectiveKind.BirdKill,
                        Count = 3,
                        Biome = "Meadows"
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring down birds among the Black Forest trees"),
                        Kind = ObjectiveKind.BirdKill,
                        Count = 3,
                        Biome = "BlackForest"
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Show Rudy that every arrow counted"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // Rudy-5.: a laid trail through dungeons, then the boss at the end
            all.Add(new QuestDef
            {
                Id = "rudy_05_hunted",
                TraderId = "rudy_warg",
                Title = Tr.T("The Hunter Becomes the Hunted"),

                PreReqId = "rudy_04_no_arrow_wasted",

                Description =
                    Tr.T("For days now there have been tracks near my routes. Not from something running away. From something following me. Believe me, I know the difference.\n\n" +
                    "I laid false trails through the forest. Some end in the old burial chambers, in the dark among the skeletons, where nothing that is alive should want to sleep. You will walk the trails, and then you will go in. Stay inside a while, and listen. If I'm right, whatever is hunting me will show itself.\n\n" +
                    "I don't like being hunted. I like even less not knowing what is doing it. Go. Be slow, be quiet, and don't believe everything you hear in the dark."),

                ProgressText =
                Tr.T("Walk my route. Don't hurry. Let it think you are easy prey."),

                CompleteText =
                Tr.T("Stone? Walking stone? In my forest? I have tracked every animal under these trees, and you tell me the thing on my heels is a rock? ...Keep your eyes open. Where there is one, the forest makes another."),

                Rewards =
                {
                    new RewardDef("Coins", 250),
                    new RewardDef("IT_PressCrank", 1),
                    new RewardDef("Upgrader1Armor", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // Seven steps: Marker, Trail, EnterDungeon, WaitInside, LeaveDungeon,
                        // KillGroup, TurnIn. The Trail has Count 4, Radius 12 and Look carcass,
                        // but no Investigate, unlike rudy_02's trail. WaitInside uses Seconds 30.
                        // The KillGroup sets SiteKey site and Radius 300, the largest Radius in
                        // this list, and has one Spawns entry each for IT_StoneStag and
                        // IT_StoneGreyling.
                        Text = Tr.T("Find the first false trail Rudy laid"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 50f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Walk the hunter's route as bait"),
                        Kind = ObjectiveKind.Trail,
                        Count = 4,
                        TrailFrom = 0,

                        Radius = 12f,

                        Look = "carcass"
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Follow the trail into the burial chamber"),
                        Kind = ObjectiveKind.EnterDungeon,
                        Radius = 50f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Listen for what stirs in the crypt"),
                        Kind = ObjectiveKind.WaitInside,
                        Seconds = 30f,
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Get out: something is moving outside"),
                        Kind = ObjectiveKind.LeaveDungeon
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Defeat the strange monsters!"),
                        Kind = ObjectiveKind.KillGroup,
                        SiteKey = "site",
                        Radius = 300f,
                        Spawns =
                        {
                            new SpawnDef("IT_StoneStag", 1, 1),
                            new SpawnDef("IT_StoneGreyling", 1, 1)
                        }
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Tell Rudy what you heard"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // Gated by rudy_05 and by MinReputation 4 with LockedText. Nothing is given on accept.
            // The gathered goods go to mokra_dzika, whose Deliver hands back IT_MokraSalve, and
            // the closing TurnIn to rudy_warg needs that salve, which LostText also names.
            // Rewards: 350 coins, three IT_FoxgloveFlowers and one Upgrader2Weapon.
            all.Add(new QuestDef
            {
                Id = "rudy_06_swamp_salve",
                TraderId = "rudy_warg",
                Title = Tr.T("A Salve From the Swamp"),
                MinReputation = 4,
                LockedText = Tr.T("You have been useful. I do not say that often. But this one needs a hunter I would trust at my back, and I am not there yet. Keep showing up."),

                PreReqId = "rudy_05_hunted",

                Description =
                    Tr.T("That stone thing kept me up all night. Not the fear. The knee. A troll hit me years ago and every cold night it remembers.\n\n" +
                    "There is a woman in the swamp who makes salves out of things that should stay in the ground. Mokra Dzika. Talks without breathing, knows everyone's business, and I would sooner walk into a troll cave than into her kitchen. But her salve works.\n\n" +
                    "She does not take coin for it. She takes things with a story, or things that stink. Take her the trophy of a Brute, and ten Greydwarf Eyes. She will like both. The eyes are for the pot. And if she asks about me, you know nothing. You were never here."),

                ProgressText =
                    Tr.T("A Brute's trophy and ten Greydwarf Eyes. Mokra Dzika, in the swamp. Don't answer her questions about me, and don't touch anything in her kitchen."),

                LostText =
                    Tr.T("You came back without Mokra's salve. Go and look for it. If it is lost for good, you will have to do this task again."),
                LostSaid = true,

                CompleteText =
                    Tr.T("Hmph. It smells like a wet grave. It works, though. Already the knee is quiet. Tell her... no. Don't tell her anything. She will make a story of it.\n\nTake this. You earned it, and you came back without the stink on you. Almost."),

                Rewards =
                {
                    new RewardDef("Coins", 350),
                    new RewardDef("IT_FoxgloveFlowers", 3),
                    new RewardDef("Upgrader2Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // The Gather needs one TrophyGreydwarfBrute and ten GreydwarfEye, the same
                        // two entries as the Deliver. The Deliver to mokra_dzika has both Needs
                        // and a GiveItem, IT_MokraSalve, so it is the step that lists what is
                        // asked for and what is handed back. The final TurnIn needs exactly one
                        // IT_MokraSalve. mokra_dzika is also the TraderId of the mokra_ quests and
                        // the TargetTrader of the GoToTrader before it.
                        Text = Tr.T("Gather a Brute's trophy and ten Greydwarf Eyes for Mokra Dzika"),
                        Kind = ObjectiveKind.Gather,
                        Needs =
                        {
                            new RewardDef("TrophyGreydwarfBrute", 1),
                            new RewardDef("GreydwarfEye", 10)
                        }
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Take the gifts to Mokra Dzika in the swamp"),
                        Kind = ObjectiveKind.GoToTrader,
                        TargetTrader = "mokra_dzika",
                        Radius = 25f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Give them to Mokra Dzika and ask for Rudy's salve"),
                        Kind = ObjectiveKind.Deliver,
                        TargetTrader = "mokra_dzika",
                        Needs =
                        {
                            new RewardDef("TrophyGreydwarfBrute", 1),
                            new RewardDef("GreydwarfEye", 10)
                        },
                        GiveItem = "IT_MokraSalve",
                        Dialogue = Tr.T(
                            "A Brute's head! And eyes! Fresh ones, still looking at me! Ohoho, khh-khh-HA!\n\n" +
                            "From Rudy Warg, is it? The grumpy one who will not come in because 'the air is wet'. Hehe. Tell him the knee is a house, and the house has ghosts, and ghosts like to be rubbed.\n\n" +
                            "Here, dearie, one jar. Half moss, half secrets. Rub it where it hurts, three nights, no more, and tell him I know whom he talks to in his sleep. KHHH-HA-HA!")
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring Mokra's salve back to Rudy Warg"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs =
                        {
                            new RewardDef("IT_MokraSalve", 1)
                        }
                    }
                }
            });

            // Start of Garvinia's chain; it has no PreReqId. The Inspect sets InDungeon and gives
            // IT_GarviniaNotes, which the TurnIn needs.
            all.Add(new QuestDef
            {
                Id = "garvinia_01_man_who_came_back",
                TraderId = "garvinia",
                Title = Tr.T("The Man Who Came Back"),
                Description =
                    Tr.T("Sit down, newcomer. You look like someone who dies a lot. Good. So do I.\n\n" +
                    "I went down into one of the Sunken Crypts in the swamp. My usual run: a few torches, a bad plan and a great deal of confidence. The draugr disagreed with all three. Dying is not the problem. I have died in that place more times than I have fingers, and I always get up again. The problem is that I never went back for what I left behind.\n\n" +
                    "Somebody has to go and fetch it. Find the crypt I explored. At the bottom of it stands my death totem, the same kind of marker the swamp leaves for every warrior it beats. I wrote notes on that expedition and kept them close, the way a man keeps his last good idea. Every trap, every ambush, every room that bites is in them.\n\n" +
                    "Don't bother with my old gear. It is scrap by now. The notes are what matter. Bring them back, and mind the draugr. They remember me."),

                ProgressText = Tr.T("The notes, newcomer. Down in the Sunken Crypt, in my death totem. Mind the draugr. They remember me."),
                CompleteText = Tr.T("There they are. Every smear of swamp water, every curse I scribbled in the margins. You have no idea what a good set of notes is worth. Welcome to the army, in the loosest sense of the word."),

                Rewards =
                {
                    new RewardDef("Coins", 200),
                    new RewardDef("IT_LiveFlytrap", 1)
                },

                Objectives =
                {
                    new ObjectiveDef { Text = Tr.T("Search the swamps for the Sunken Crypt Garvinia explored"), Kind = ObjectiveKind.Marker, Radius = 50f },
                    new ObjectiveDef { Text = Tr.T("Go down into the crypt"), Kind = ObjectiveKind.EnterDungeon, Radius = 50f },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Search the crypt for Garvinia's death totem"),
                        Kind = ObjectiveKind.Inspect,
                        InDungeon = true,
                        Look = "tombstone",
                        Prompt = Tr.T("Search the death totem"),
                        GiveItem = "IT_GarviniaNotes",
                        Radius = 30f
                    },
                    new ObjectiveDef { Text = Tr.T("Return to Garvinia with his expedition notes"), Kind = ObjectiveKind.TurnIn, Needs = { new RewardDef("IT_GarviniaNotes", 1) } }
                }
            });

            // Gated by garvinia_01. Objectives: a Marker with Radius 60, then an Inspect with
            // SiteKey t, Look banner and GiveItem IT_WarBanner, then a TurnIn that needs that one
            // banner. Unlike the troldad quests, no LostText is set. Rewards: 50 coins, one
            // IT_Clay and one Upgrader2Weapon.
            all.Add(new QuestDef
            {
                Id = "garvinia_02_stolen_standard",
                TraderId = "garvinia",
                Title = Tr.T("The Stolen Standard"),
                PreReqId = "garvinia_01_man_who_came_back",
                Description =
                Tr.T("While I was busy respawning, somebody went through the place where I died. Looted it to the last nail. Among the things that vanished was my war banner. Red cloth, black pole, carried through more battles than you have had warm meals.\n\n" +
                "I have since heard that it was dragged deeper into the swamps and planted at one of the old stone shrines, a small chapel nobody has prayed in for a thousand years. I don't know which one. It may be on this stretch of swamp, or on another, across the water. Swamps are like that. They keep repeating themselves.\n\n" +
                "Find that shrine and take my banner back. An army without a standard is just a crowd with weapons, and I will not lead a crowd."),

                ProgressText = Tr.T("Red cloth, black pole, planted at an old stone shrine. It may be farther than you think. Swamps repeat themselves."),
                CompleteText = Tr.T("My banner. Look at it, still red. Whoever took it didn't dare wash it. Good. Now it flies again, and so do I."),

                Rewards =
                {
                    new RewardDef("Coins", 50),
                    new RewardDef("IT_Clay", 1),
                    new RewardDef("Upgrader2Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef { Text = Tr.T("Search the swamps for the old stone shrine"), Kind = ObjectiveKind.Marker, Radius = 60f },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Recover Garvinia's stolen war banner"),
                        Kind = ObjectiveKind.Inspect,
                        SiteKey = "t",
                        Look = "banner",
                        Prompt = Tr.T("Take the war banner"),
                        GiveItem = "IT_WarBanner",
                        Radius = 30f
                    },
                    new ObjectiveDef { Text = Tr.T("Return the banner to Garvinia"), Kind = ObjectiveKind.TurnIn, Needs = { new RewardDef("IT_WarBanner", 1) } }
                }
            });

            // Gated by garvinia_02. No item is given on accept; the player supplies the bronze
            // gear listed in both objectives. Rewards: 100 coins, one IT_RosemaryRoot and one
            // Upgrader2Armor.
            all.Add(new QuestDef
            {
                Id = "garvinia_03_arm_the_living",
                TraderId = "garvinia",
                Title = Tr.T("Arm the Living"),
                PreReqId = "garvinia_02_stolen_standard",
                Description =
                Tr.T("I am preparing for war, and I will tell you something about wars. I can afford to make mistakes. If I fall, I get up. Sooner or later I come back, grumbling.\n\n" +
                "My men cannot. When they fall, they stay fallen. So before we march I want them wearing something better than hope.\n\n" +
                "Nothing fancy. Simple, honest bronze: three maces, three shields, and one full set of armor for the man who will stand in front. Helmet, armor, legs. Bring them to me and I will arm them myself.\n\n" +
                "Don't look at me like that. Somebody has to care about the people who only get one life."),

                ProgressText = Tr.T("Three maces, three shields, a helmet, armor and legs, all bronze. My men only get one life. Be quick."),
                CompleteText = Tr.T("Solid work. Honest weight, honest edge. They will stand a little taller now. That is half of every battle."),

                Rewards =
                {
                    new RewardDef("Coins", 100),
                    new RewardDef("IT_RosemaryRoot", 1),
                    new RewardDef("Upgrader2Armor", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // The Gather and TurnIn share five Needs: 3 MaceBronze, 3
                        // ShieldBronzeBuckler, and 1 each of HelmetBronze, ArmorBronzeChest and
                        // ArmorBronzeLegs, 9 items in total. The TurnIn writes the same list on a
                        // single line. The two are separate lists built by separate collection
                        // initializers, so editing one leaves the other unchanged.
                        Text = Tr.T("Deliver arms for Garvinia's warriors"),
                        Kind = ObjectiveKind.Gather,
                        Needs =
                        {
                            new RewardDef("MaceBronze", 3),
                            new RewardDef("ShieldBronzeBuckler", 3),
                            new RewardDef("HelmetBronze", 1),
                            new RewardDef("ArmorBronzeChest", 1),
                            new RewardDef("ArmorBronzeLegs", 1)
                        }
                    },
                    new ObjectiveDef { Text = Tr.T("Hand the arms over to Garvinia"), Kind = ObjectiveKind.TurnIn, Needs = { new RewardDef("MaceBronze", 3), new RewardDef("ShieldBronzeBuckler", 3), new RewardDef("HelmetBronze", 1), new RewardDef("ArmorBronzeChest", 1), new RewardDef("ArmorBronzeLegs", 1) } }
                }
            });

            // Gated by garvinia_03. No step gives or requires an item. The tablet text is carried
            // by the ReadTitle and ReadText of the Inspect, which also sets KeepObject and
            // NoModel. Rewards: 175 coins, three IT_LavenderFlowers and one Upgrader2Weapon.
            all.Add(new QuestDef
            {
                Id = "garvinia_04_name_on_stone",
                TraderId = "garvinia",
                Title = Tr.T("The Name on the Stone"),
                PreReqId = "garvinia_03_arm_the_living",
                Description =
                Tr.T("Somewhere in the swamps there is an old crypt that belongs to something far bigger than a draugr. I know it by reputation. I have never seen the inside, and I do not want to see it before I have to.\n\n" +
                "I don't need a warrior yet. I need a scout. Someone who walks in quietly, looks around, and walks out with a name.\n\n" +
                "Deep in that crypt stands a stone tablet. It carries the name or the sign of the thing that sleeps here. You do not have to fight anything. Find the tablet, read what it says, and come back and tell me where to point my army.\n\n" +
                "Think of it as reading the enemy's save file before the run."),

                ProgressText = Tr.T("The tablet is deep in the crypt. Read it, remember it, and come back. Don't pick fights you don't need."),
                CompleteText = Tr.T("So that is its name. And that is where it sleeps. Now I know where to point the army. You did what a scout does: you came back with the truth."),

                Rewards =
                {
                    new RewardDef("Coins", 175),
                    new RewardDef("IT_LavenderFlowers", 3),
                    new RewardDef("Upgrader2Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef { Text = Tr.T("Search the swamps for the old crypt Garvinia speaks of"), Kind = ObjectiveKind.Marker, Radius = 50f },
                    new ObjectiveDef { Text = Tr.T("Go down into the crypt"), Kind = ObjectiveKind.EnterDungeon, Radius = 50f },
                    new ObjectiveDef { Text = Tr.T("Search the crypt for the stone tablet"), Kind = ObjectiveKind.NearSite, InDungeon = true, Look = "tablet", Observe = 7f, Radius = 30f },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Read the inscription"),
                        Kind = ObjectiveKind.Inspect,
                        InDungeon = true,
                        NoModel = true,
                        Prompt = Tr.T("Read the inscription"),
                        KeepObject = true,
                        Radius = 30f,
                        ReadTitle = Tr.T("The Stone Tablet"),
                        ReadText = Tr.T(
                            "Here sleeps the Mass of Bones.\n" +
                            "Where the swamp drowns the living, it is fed.\n" +
                            "Bring fire, and bring many.\n" +
                            "The stone above the marsh will wake it.\n\n" +
                            "(The tablet shows where the creature sleeps. The place is marked on your map.)")
                    },
                    new ObjectiveDef { Text = Tr.T("Return to Garvinia with the boss's location"), Kind = ObjectiveKind.TurnIn }
                }
            });

            // Gated by garvinia_04. Steps: a Marker with Radius 60, a KillBoss with Creature
            // Bonemass, a Pickup of TrophyBonemass with Radius 60, and a TurnIn needing one
            // TrophyBonemass. KillBoss is used only here, while Creature is also set by the
            // AskDwarf and KillCount steps of later quests. garvinia_06 names this Id as its
            // PreReqId. Rewards: 250 coins and one Upgrader2Armor.
            all.Add(new QuestDef
            {
                Id = "garvinia_05_proof_of_worth",
                TraderId = "garvinia",
                Title = Tr.T("Proof of Worth"),
                PreReqId = "garvinia_04_name_on_stone",
                Description =
                Tr.T("I have everything now. Weapons. Shields. Men. A banner. The name of the enemy and the place where it sleeps. The war can begin.\n\n" +
                "But if you mean to fight beside us, I need to know whether you are worth the place. I don't care for words. I don't care how many draugr you have cut down. They die easily and there are always more.\n\n" +
                "I want one proof. Bonemass.\n\n" +
                "Find the thing in the swamp that sleeps under the stone, kill it, and bring me its trophy. Do that, and I will know you for a warrior who belongs in my army. Fail, and well, I know a lot about failing. It is not the end."),

                ProgressText = Tr.T("Bonemass. Its trophy in my hands. Words don't count, kills do. And the swamp has more room for graves."),
                CompleteText = Tr.T("You really did it. Look at that thing. Cold, heavy, still smelling of rot. You are no longer a stranger in my army. Welcome. And prepare, there is more where that came from."),

                Rewards =
                {
                    new RewardDef("Coins", 250),
                    new RewardDef("Upgrader2Armor", 1)
                },

                Objectives =
                {
                    new ObjectiveDef { Text = Tr.T("Search the swamp for Bonemass"), Kind = ObjectiveKind.Marker, Radius = 60f },
                    new ObjectiveDef { Text = Tr.T("Bring Bonemass down"), Kind = ObjectiveKind.KillBoss, Creature = "Bonemass" },
                    new ObjectiveDef { Text = Tr.T("Take the Bonemass Trophy"), Kind = ObjectiveKind.Pickup, Item = "TrophyBonemass", Radius = 60f },
                    new ObjectiveDef { Text = Tr.T("Bring the trophy to Garvinia"), Kind = ObjectiveKind.TurnIn, Needs = { new RewardDef("TrophyBonemass", 1) } }
                }
            });

            // Opens the mokra_dzika chain with no PreReqId. The player supplies every item;
            // nothing is given on accept and no LostText is set. Rewards: 200 coins and one
            // IT_OysterMycelium, plus any shard the loop appends.
            all.Add(new QuestDef
            {
                Id = "mokra_01_something_that_stinks",
                TraderId = "mokra_dzika",
                Title = Tr.T("Something That Stinks"),
                
                Description =
                Tr.T("Come in, come in, mind the puddle. That is not a puddle. Hehe, khh-khh-khh-HA!\n\n" +
                "You know what I always say? The best things stink a little. A rose that does not smell of rot is just a weed with ambitions. Cheese is only good when it can walk by itself. And a proper soup should make a dog leave the room.\n\n" +
                "So I need things, dearie. The sort of things a normal person would never keep in the house. Entrails, nice and ripe, ten of them. Ooze, five, still wobbling. Bloodbags, five, the fat ones. And Guck, five lumps. Do not ask what kind, just bring it.\n\n" +
                "Some of it goes into my 'medicines'. Some goes into the pot. The rest is my own private business. Hehehe. KHHH-HA-HA-HA! Don't look at me like that. The neighbours never complained. Not twice, anyway."),
                
                ProgressText = Tr.T("Ten Entrails, five Ooze, five Bloodbags, five Guck. Don't wrap them, they like the air. Hehe."),
                CompleteText = Tr.T("Ooooh, listen to it squelch! Smell that. SMELL it. Nobody ever believes me, but that is the smell of money. Hehehe, khh. You are a good one, you are. Come back soon, I will have more gossip than I can carry."),

                Rewards =
                {
                    new RewardDef("Coins", 200),
                    new RewardDef("IT_OysterMycelium", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // The Gather and TurnIn each need 10 Entrails, 5 Ooze, 5 Bloodbag and 5
                        // Guck, 25 items in all. These are the figures in Description and
                        // ProgressText. The Guck id recurs in ylva_04 with 3 and in ragnar_01 with
                        // 5.
                        Text = Tr.T("Collect the foul supplies"),
                        Kind = ObjectiveKind.Gather,
                        Needs =
                        {
                            new RewardDef("Entrails", 10),
                            new RewardDef("Ooze", 5),
                            new RewardDef("Bloodbag", 5),
                            new RewardDef("Guck", 5)
                        }
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring the foul supplies to Mokra Dzika"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs =
                        {
                            new RewardDef("Entrails", 10),
                            new RewardDef("Ooze", 5),
                            new RewardDef("Bloodbag", 5),
                            new RewardDef("Guck", 5)
                        }
                    }
                }
            });

            // Gated by mokra_01. The only quest item, IT_RottenLetter, comes from the Inspect
            // step, and the TurnIn needs one. Rewards: 50 coins, one IT_LiveFlytrap and one
            // Upgrader2Weapon.
            all.Add(new QuestDef
            {
                Id = "mokra_02_juicy_rumor",
                TraderId = "mokra_dzika",
                Title = Tr.T("A Very Juicy Rumor"),
                PreReqId = "mokra_01_something_that_stinks",
                Description =
                    Tr.T("Psst. Closer. Closer! I don't bite. Much. Hehehe.\n\n" +
                    "I heard a rumour, dearie. A juicy one. A Draugr, one of the old rotters out in the bog, hid his valuables from the rest of the dead and buried them near an abandoned hut. Imagine that. Hiding things from your own kind. That is a man with secrets.\n\n" +
                    "Coins? Pah. Coins don't even smell. I want whatever mattered so much that even a dead man would not share it. There is a stash, dearie. Poke around the hut and you will find it. And inside, a letter. A rotten old letter, half eaten by damp and worms. I want that letter more than the whole treasure.\n\n" +
                    "Bring it to me, and don't read it on the way. Well. Read it a little. I won't know. KHHH-HA-HA-HA!"),
                ProgressText = Tr.T("An abandoned hut in the swamp, a hidden stash nearby and a rotten letter inside. Don't dawdle, gossip goes off faster than fish."),
                CompleteText = Tr.T("Look at it! Look at the stains! Is that mould or is that tears? Hehehe, both, I think. Oh, this is going to be delicious. You wait here while I... no, don't wait here. Come back later. Shoo!"),
                Rewards =
                {
                    new RewardDef("Coins", 50),
                    new RewardDef("IT_LiveFlytrap", 1),
                    new RewardDef("Upgrader2Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // A Marker with Radius 60, then a NearSite with Look stash, Observe 9 and
                        // Radius 30. Then comes an Inspect with NoModel, KeepObject, a ReadTitle
                        // but no ReadText, and GiveItem IT_RottenLetter. Neither the NeedSite nor
                        // the Inspect sets a SiteKey. The TurnIn needs that one letter.
                        Text = Tr.T("Find the abandoned swamp hut"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 60f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Search the area for the Draugr's hidden stash"),
                        Kind = ObjectiveKind.NearSite,
                        Look = "stash",
                        Observe = 9f,
                        Radius = 30f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Find the rotten letter"),
                        Kind = ObjectiveKind.Inspect,
                        NoModel = true,
                        KeepObject = true,
                        ReadTitle = Tr.T("Hidden stash"),
                        Prompt = Tr.T("Open the stash"),
                        GiveItem = "IT_RottenLetter",
                        Radius = 30f
                    },
                    
                    // Return the letter
                    new ObjectiveDef
                    {
                        Text = Tr.T("Return the letter to Mokra Dzika"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("IT_RottenLetter", 1) }
                    }
                }
            });

            // Mokra's chain, letter two: a longing letter gets her wrong, the real answer lies in a Sunken Crypt.
            all.Add(new QuestDef
            {
                Id = "mokra_03_who_slept",
                TraderId = "mokra_dzika",
                Title = Tr.T("Who Was Sleeping With Whom?"),
                PreReqId = "mokra_02_juicy_rumor",
                Description =
                    Tr.T("Dearie, dearie, DEARIE. I read the letter. Twice. By candlelight. Twice more.\n\n" +
                    "Two old swamp folk, writing to each other in secret, in the dead of night, signing with little marks instead of names. And do you know what that means? Hehehe. A ROMANCE. A forbidden one, I'd bet my last tooth. Not that I have any proof. I don't need proof. Proof is for people who don't enjoy themselves.\n\n" +
                    "The letter mentions a Sunken Crypt, where the rest of the correspondence should be lying about. Go down, find it, and read it for me. Every word. I want every juicy word.\n\n" +
                    "And mind the Draugr. They hate it when somebody else reads their mail."),
                ProgressText = Tr.T("A letter lying somewhere in a Sunken Crypt. Find it, read it and bring it to me. I want every juicy word. Hehe."),
                CompleteText = Tr.T("Smuggling. SMUGGLING. Food and ale. Barrels of it. Hmph. All that sighing, all that secret signing, for a few sacks of salted fish... Tsk. Well. I will keep it anyway. A letter is a letter. Maybe the fish was a metaphor. Hehehe, khh... no? No. Pity. Go on, you have earned a rest."),

                Rewards =
                {
                    new RewardDef("Coins", 100),
                    new RewardDef("IT_FoxgloveFlowers", 3),
                    new RewardDef("Upgrader2Armor", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // Marker, EnterDungeon, Inspect, TurnIn. The Inspect sets InDungeon, Look
                        // note, a ReadTitle and a long ReadText, and gives IT_SmugglerLetters,
                        // which the TurnIn needs once. Look note is also used by the parchment
                        // Inspect in ylva_03 and the letter Inspect in grelka_04. The ReadText is
                        // built by joining string literals with +, which the compiler folds into
                        // one constant. Rewards: 100 coins, three IT_FoxgloveFlowers and one
                        // Upgrader2Armor.
                        Text = Tr.T("Find the crypt mentioned in the letter"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 60f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Go down into the crypt"),
                        Kind = ObjectiveKind.EnterDungeon,
                        Radius = 50f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Search the crypt for the missing letter"),
                        Kind = ObjectiveKind.Inspect,
                        InDungeon = true,
                        Look = "note",
                        Prompt = Tr.T("Read the old letter"),
                        ReadTitle = Tr.T("The Smugglers' Letter"),
                        ReadText =
                            "T. and M.,\n\n" +
                            "The goods came in on the cold tide: eleven barrels of salted fish and six of the black ale. The Draugr at the door think they are for the dead. They are not. The barrels are in the east wall, behind the bones. Nobody ever looks behind the bones.\n\n" +
                            "Do not write dearest again, someone will get ideas. But dearest is the safest word we have: anyone who reads this will take it for a love letter and look away. That is the whole plan. Keep the ale cold.\n\n" +
                            "The trade is done. The last cargo leaves with the thaw, and the crypt can go back to being a crypt. All the longing and the secret marks were only so that nobody would ask what was in the barrels. It was the best joke we ever played.\n\n" +
                            "If somebody has read this far, I hope they are disappointed.\n\n" +
                            "- M.",
                        
                        GiveItem = "IT_SmugglerLetters",
                        Radius = 30f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Return the letter to Mokra Dzika"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("IT_SmugglerLetters", 1) }
                    }
                }
            });

            // Gated by mokra_03. The prize, IT_StinkAmulet, comes from the Inspect that follows
            // the fight, and the TurnIn needs one. Rewards: 175 coins, one IT_RosemaryRoot and one
            // Upgrader2Weapon.
            all.Add(new QuestDef
            {
                Id = "mokra_04_beautiful_smell",
                TraderId = "mokra_dzika",
                Title = Tr.T("The Beautiful Smell"),
                PreReqId = "mokra_03_who_slept",
                Description =
                    Tr.T("Sniff. SNIFF. Dearie, can you smell that? No? Don't worry, the wind will turn.\n\n" +
                    "Something lovely has been drifting through my window these last few days. Like death, and bog, and something... expensive. I can't say what. I only know I want it, the way you want a second helping.\n\n" +
                    "The smell comes from out in the swamp, from where somebody saw a gathering of Blobs and Oozers. Fat, slimy things, all sitting around a heap of rubbish and bones like a family round a stew. Cute, aren't they? Hehehe.\n\n" +
                    "Get rid of them. Then dig through the heap, as deep as you can bear, and bring me whatever is making that gorgeous stink. And don't breathe through your mouth. That is cheating."),
                ProgressText = Tr.T("Follow the smell out into the swamp. Blobs and Oozers around a heap of refuse. Clear them out, dig through, and bring me the prize."),
                CompleteText = Tr.T("Ohhh... oh my... Look at it. LOOK at it! Green, and sticky, and it SMELLS. Do you know what this is? A necklace. A real necklace. Somebody died wearing this, I just know it. Beautiful. Hehehe, KHHH-HA-HA-HA-HA! Don't touch it, dearie. Mine. Mine, mine, mine."),

                Rewards =
                {
                    new RewardDef("Coins", 175),
                    new RewardDef("IT_RosemaryRoot", 1),
                    new RewardDef("Upgrader2Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // A KillGroup at SiteKey site with Radius 35, Group stench and Look
                        // refuse, spawning Blob and BlobElite. Here the Spawns sit on the kill
                        // step itself, not on an earlier step with the same Group. The Inspect
                        // reuses SiteKey site, sets NoModel and KeepObject, and gives
                        // IT_StinkAmulet. The pattern matches rudy_02: a KillGroup carrying a
                        // Look, then an Inspect at the same SiteKey with NoModel.
                        Text = Tr.T("Find the source of the smell"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 50f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Defeat the Blobs and Oozers"),
                        Kind = ObjectiveKind.KillGroup,
                        SiteKey = "site",
                        Radius = 35f,
                        Group = "stench",

                        Look = "refuse",

                        Spawns =
                        {
                            new SpawnDef("Blob", 3, 1),
                            new SpawnDef("BlobElite", 2, 1)
                        }
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Search the pile of refuse"),
                        Kind = ObjectiveKind.Inspect,
                        SiteKey = "site",
                        NoModel = true,
                        KeepObject = true,
                        ReadTitle = Tr.T("Pile of refuse"),
                        Prompt = Tr.T("Search the pile of refuse"),
                        GiveItem = "IT_StinkAmulet",
                        Radius = 30f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring it to Mokra Dzika"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("IT_StinkAmulet", 1) }
                    }
                }
            });

            // Gated by mokra_04. mokra_06 names this Id as its PreReqId. Rewards: 250 coins and
            // one Upgrader2Armor. No item is given on accept; the diary comes from the last
            // Inspect.
            all.Add(new QuestDef
            {
                Id = "mokra_05_gossip_of_the_dead",
                TraderId = "mokra_dzika",
                Title = Tr.T("The Gossip of the Dead"),
                PreReqId = "mokra_04_beautiful_smell",
                Description =
                    Tr.T("The dead know more than the living, dearie. It is a known fact. People say things at graveside that they would never say to a living face. And the dead keep all of it. Every juicy word. Hehehe.\n\n" +
                    "There is an old stone memorial out in the swamp, a lonely place with graves all round it. They say Wraiths come there at night, and I wonder what they guard so jealously. Gossip, if you ask me.\n\n" +
                    "Go after dark. Stand there and listen to what they are guarding. They won't like it, mind. When they have stopped objecting, look under the stone. A diary, they say. Old and damp. I want it. Don't ask me why. I just do."),
                ProgressText = Tr.T("The old stone memorial in the swamp. Go after dark, silence the Wraiths and look under the stone for a diary. Don't read it all. Well. Not before me."),
                CompleteText = Tr.T("No great secret in it. No treasure map, no curse, nothing. Hehehe. Just names. People. People I used to know. Funny. They never told me how it ended. Well. Never mind. It is mine now. Off with you. Not a word to anyone, or I will tell everyone what you did in the swamp. Hehehe. KHHH."),

                Rewards =
                {
                    new RewardDef("Coins", 250),
                    new RewardDef("Upgrader2Armor", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // Marker, ReachAtNight, KillGroup, Inspect, TurnIn. ReachAtNight has
                        // Radius 50. The KillGroup at SiteKey site, Radius 40 and Group wraiths
                        // has two Spawns entries, both for Wraith, which differ only in the third
                        // argument. The Inspect at the same SiteKey has Look diarystone and gives
                        // IT_GossipDiary, which the TurnIn needs once.
                        Text = Tr.T("Find the old stone memorial in the swamp"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 60f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Return there at night"),
                        Kind = ObjectiveKind.ReachAtNight,
                        Radius = 50f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Defeat the Wraiths"),
                        Kind = ObjectiveKind.KillGroup,
                        SiteKey = "site",
                        Radius = 40f,
                        Group = "wraiths",
                        Spawns =
                        {
                            new SpawnDef("Wraith", 1, 2),
                            new SpawnDef("Wraith", 1, 3)
                        }
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Find the old diary"),
                        Kind = ObjectiveKind.Inspect,
                        SiteKey = "site",
                        Look = "diarystone",
                        Prompt = Tr.T("Pick up the diary"),
                        GiveItem = "IT_GossipDiary",
                        Radius = 30f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring the gossip to Mokra Dzika"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("IT_GossipDiary", 1) }
                    }
                }
            });


            // chain 1., the rumour
            all.Add(new QuestDef
            {
                Id = "grimvald_q1_recipe",
                TraderId = "grimvald",
                Title = Tr.T("A Recipe Worth Stealing"),

                Description =
                    Tr.T("Ah, traveler, come closer. Have you ever tasted the feasts of the old Fisherman? No? Then you haven't truly eaten. That man works miracles with a pot and a fire.\n\n" +
                    "But the old miser keeps his recipes locked away. He'd sooner take them to his grave than share a single pinch of salt. And between you and me, he's so old he's probably already in that grave. Nobody has seen him in ages.\n\n" +
                    "His house stands on this very island, an old stone building. Go there at night. If he still lives, he'll be asleep, and if he doesn't... well, he won't mind.\n\n" +
                    "Find his recipe book and bring it to me. And don't call it stealing! Think of it as... raising the culinary standards of the entire continent."),

                ProgressText =
                    Tr.T("Still no book? Remember: night time. The old man's house won't give up its secrets in daylight."),

                CompleteText =
                    Tr.T("By the gods... it's real! Look at these pages. Every stain, every note in the margins... Well done, friend. Here, you've earned this."),

                LostText =
                    Tr.T("You came back without the recipe book. Go and look for it. If it is lost for good, you will have to do this task again."),
                LostSaid = true,

                Rewards =
                {
                    new RewardDef("Coins", 150),
                    new RewardDef("Fish1", 2),
                    new RewardDef("FishingBait", 5)
                },

                Objectives =
                {
                    // go to the fisherman's house at night
                    new ObjectiveDef
                    {
                        // This quest opens the grimvald chain and sets LostText with LostSaid. The
                        // steps after the Marker are a ReachAtNight, a Pickup of IT_FishermanBook
                        // and a TurnIn. The TurnIn uses Item and Count instead of Needs, a form
                        // also used by grimvald_q2, bjarki_03 and tyrron_03. Item IT_FishermanBook
                        // with Count 1 names the same book the Pickup targets. Rewards: 150 coins,
                        // two Fish1 and five FishingBait.
                        Text = Tr.T("Search for the Old Fisherman's house"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 50f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Find the Old Fisherman's house at night"),
                        Kind = ObjectiveKind.ReachAtNight,
                        Radius = 50f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Go inside and search for the recipe book"),
                        Kind = ObjectiveKind.Pickup,
                        Item = "IT_FishermanBook",
                        Radius = 50f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Return to Grimvald with the recipe book"),
                        Kind = ObjectiveKind.TurnIn,
                        Item = "IT_FishermanBook",
                        Count = 1
                    }
                }
            });


            // chain 2., the errand: three barrels of kelp from the sea
            all.Add(new QuestDef
            {
                Id = "grimvald_q2_barrels",
                TraderId = "grimvald",
                Title = Tr.T("Barrels of the Deep"),
                PreReqId = "grimvald_q1_recipe",
                Description =
                    Tr.T("So the old man is dead, and his hut abandoned? May his soul rest... and may his kitchen live on through us.\n\n" +
                    "I've been studying his recipes all night. Do you know the secret of that rich, aromatic fat in his feasts? Fish Troll. Who would have thought!\n\n" +
                    "But that's not all. Half of his dishes are built on deep-sea kelp. The clever old fox kept it in wooden barrels floating on the water so it would never dry out, and he marked every one of them on his map.\n\n" +
                    "Take a boat and bring me three of those barrels. The sea won't wait forever, and neither will my stomach."),
                ProgressText =
                    Tr.T("The barrels are out there on the water. Follow the old man's markings and bring me all three."),
                CompleteText =
                    Tr.T("Ha! Still fresh, still glistening! The old man knew his craft. With this, the real cooking can begin. Take your reward, friend. And come back soon, I'll have more work for you."),
                Requirements =
                {
                    Tr.T("A boat")
                },
                Rewards =
                {
                    new RewardDef("Coins", 50),
                    new RewardDef("IT_Clay", 1),
                    new RewardDef("Upgrader1Weapon", 1),
                    new RewardDef("Fish2", 2),
                    new RewardDef("FishingBait", 5)
                },
                Objectives =
                {
                    new ObjectiveDef
                    {
                        // The Marker and the Collect both use Radius 122, the value bjarki_03's
                        // barrel steps also use. The Collect has Item IT_KelpBarrel and Count 3,
                        // and the TurnIn repeats Item IT_KelpBarrel with Count 3 rather than a
                        // Needs list, so the count lives in two places. Requirements holds A boat.
                        // Rewards list five entries: 50 coins, IT_Clay, Upgrader1Weapon, two Fish2
                        // and five FishingBait.
                        Text = Tr.T("Sail to the place of the barrels"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 122f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Find the barrels:"),
                        Kind = ObjectiveKind.Collect,
                        Item = "IT_KelpBarrel",
                        Count = 3,
                        Radius = 122f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Return to Grimvald with the barrels"),
                        Kind = ObjectiveKind.TurnIn,
                        Item = "IT_KelpBarrel",
                        Count = 3
                    }
                }
            });

            // chain 3., the Trollfish shoal
            all.Add(new QuestDef
            {
                Id = "grimvald_q3_shoal",
                TraderId = "grimvald",
                Title = Tr.T("The Ink-Stained Shoal"),
                PreReqId = "grimvald_q2_barrels",
                Description =
                    Tr.T("Friend, look at this. The old man marked a Fish Troll shoal on his map, right here, out in the open sea. That's where his precious fat came from!\n\n" +
                    "But see this note beside it? Either it says 'sail there'... or 'DON'T sail there'. The old fool must have had a pen as ancient as himself, because he left a big fat ink blot right over the most important word.\n\n" +
                    "I'm a trader, not a sailor. Take your boat, find that shoal and come back to tell me what's out there. Just... look before you leap, yes?"),
                ProgressText =
                    Tr.T("Any news about the shoal? Sail, look, and come back to me. That's all I ask."),
                CompleteText = 
                Tr.T("Well? What did you find out there?"),
                CompleteVariants =
                {
                    { "killed", Tr.T("You fought what? Three Serpents?! And you're standing here alive? By Njord's beard... So the blot said 'DON'T sail there'. The old man knew. Well, there are no Fish Trolls for us there, but there's a story worth more than gold. Take this, you've earned it twice over.") },
                    { "fled", Tr.T("Fled? Good! A dead hero sells nothing and buys nothing. Three Serpents... So that's what the blot was hiding: 'DON'T sail there'. The old man wasn't greedy after all, he was protecting fools like us. Here, take this for your trouble. And thank you for coming back alive.") }
                },
                Requirements =
                {
                    Tr.T("A boat"),
                    Tr.T("Be ready to fight or run")
                },
                Rewards =
                {
                    new RewardDef("Coins", 100),
                    new RewardDef("IT_PressCrank", 1),
                    new RewardDef("Upgrader1Armor", 1),
                    new RewardDef("Fish1", 2),
                    new RewardDef("FishingBait", 5)
                },
                Objectives =
                {
                    new ObjectiveDef
                    {
                        // The steps are a Near with Radius 50 and NearBuffer 200 (the only
                        // objective with NearBuffer), an EnterByBoat with Radius 50 and Observe
                        // 25, an Encounter with Radius 30 and FleeDistance 180, and a TurnIn. The
                        // TurnIn's TextByOutcome uses the same two keys, killed and fled, as the
                        // quest's CompleteVariants, so a renamed key has to be renamed in both.
                        // Each pair is added with a two-argument Add; if the collection is a
                        // Dictionary, adding the same key twice throws.
                        Text = Tr.T("Sail to the shoal of Trollfish"),
                        Kind = ObjectiveKind.Near,
                        Radius = 50f,
                        NearBuffer = 200f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Sail in and observe the shoal"),
                        Kind = ObjectiveKind.EnterByBoat,
                        Radius = 50f,
                        Observe = 25f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("RUUUUUUUNNNN or fight!"),
                        Kind = ObjectiveKind.Encounter,
                        Radius = 30f,
                        FleeDistance = 180f
                    },
                    new ObjectiveDef {
                        Text = Tr.T("Report to Grimvald"),
                        Kind = ObjectiveKind.TurnIn,
                        TextByOutcome = {
                            { "killed", Tr.T("Tell Grimvald what you killed out there") },
                            { "fled", Tr.T("Tell Grimvald what you saw out there") }
                        }
                    }
                }
            });

            // chain 4., the boss quest
            all.Add(new QuestDef
            {
                Id = "grimvald_q4_brinewyrm",
                TraderId = "grimvald",
                Title = Tr.T("A Tale Come True"),
                PreReqId = "grimvald_q3_shoal",
                Description =
                    Tr.T("Serpents... three of them. I still can't believe it. Do you know, my great-grandfather used to tell me about those beasts when I was a boy? " +
                        "Whenever I refused to get off his boat, he'd say: 'Stay out there then, and the Serpents will come for you.' I never slept a wink after that. I thought it was just an old man's tale...\n\n" +
                        "I think I understand now. Those monsters must have nested in the shoal after the old Fisherman passed. There's no one left to scare them away. " +
                        "And trust me, the old man looked so dreadful that even the monsters were probably afraid of him.\n\n" +
                        "(sighs) And without that shoal... I'll never cook like the old fart did. All those recipes, and I can't make half of them.\n\n" +
                        "Unless... tell me, friend. Are you brave enough to go back out there and face those beasts?\n\n" +
                        "No, no, don't answer yet. I won't let you go unprepared. Here, take this healing mead. You'll need it more than I will.\n\n" +
                        "And if you do kill them, bring me a trophy from one. I want to see it with my own eyes. " +
                        "Maybe I'll show it off to my friends and tell them I slew it! (laughs) I'm joking, I'm joking! ...Mostly."),
                ProgressText =
                    Tr.T("The beasts are still out there? Be careful, friend. And remember, drink that mead before you're half-dead, not after."),
                CompleteText =
                    Tr.T(
                        "A dragon? A SEA DRAGON, spitting poison, under my shoal?\n\n" +
                        "Friend... forgive me. I sent you out there for a Serpent's trophy and a story to tell at the table. I did not know what was waiting down there, I swear it on the old man's book. If I had known, I would never have asked.\n\n" +
                        "Take this. It is not enough for what I dragged you into, but it is everything I can give. And the next time I say 'just one small thing', you have my leave to laugh in my face."),
                Requirements =
                {
                    Tr.T("A boat")
                },
                GiveOnAccept =
                {
                    new RewardDef("MeadHealthMedium", 1)
                },
                Rewards =
                {
                    new RewardDef("Coins", 175),
                    new RewardDef("IT_LavenderFlowers", 3),
                    new RewardDef("Upgrader1Weapon", 1),
                    new RewardDef("Fish2", 2),
                    new RewardDef("FishingBait", 5),
                    new RewardDef("FishingRod", 1)
                },
                Objectives =
                {
                    new ObjectiveDef
                    {
                        // The steps are EnterByBoat, EncounterWait, EncounterKill and TurnIn.
                        // EncounterWait and EncounterKill both set Radius 30, FleeDistance 180 and
                        // FleeResetsTo 0. Counting objectives from zero, index 0 is the
                        // EnterByBoat step, "Sail back to the shoal of Trollfish". FleeDistance
                        // 180 equals the value on grimvald_q3's Encounter. GiveOnAccept hands over
                        // one MeadHealthMedium, which no step names as a Need. Rewards have six
                        // entries, the last a FishingRod.
                        Text = Tr.T("Sail back to the shoal of Trollfish"),
                        Kind = ObjectiveKind.EnterByBoat,
                        Radius = 50f,
                        Observe = 25f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Wait for the Serpents"),
                        Kind = ObjectiveKind.EncounterWait,
                        Radius = 30f,
                        FleeDistance = 180f,
                        FleeResetsTo = 0
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Kill the Sea Dragon"),
                        Kind = ObjectiveKind.EncounterKill,
                        Radius = 30f,
                        FleeDistance = 180f,
                        FleeResetsTo = 0
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Tell Grimvald what rose from the deep"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // Gated by grimvald_q4. Nothing is given on accept. Rewards have five entries: 250
            // coins, one Upgrader1Armor, two Fish1, five FishingBait and one IT_Ship_lantern_1.
            // grimvald_q6 names this Id as its PreReqId.
            all.Add(new QuestDef
            {
                Id = "grimvald_q5_ingredients",
                TraderId = "grimvald",
                Title = Tr.T("A Smaller Favor"),
                PreReqId = "grimvald_q4_brinewyrm",
                Description =
                    Tr.T("Listen, friend... I know I've asked a lot of you. Too much, maybe. " +
                        "You've done more for me than anyone on this whole island. " +
                        "So this time, just a small favor, I promise. Something simple and easy.\n\n" +
                        "I want to hold a feast. A real one, like the old Fisherman used to make. Will you help me prepare it?\n\n" +
                        "There's a new recipe in the old man's book I'm dying to try. All I need are a few ingredients: three Ancient Seeds, fifteen Blueberries and ten Carrot Seeds. " +
                        "No sea, no monsters. Just a bit of gathering."),
                ProgressText =
                    Tr.T("How's the gathering going? Ancient Seeds, Blueberries, Carrot Seeds. Bring them when you have them all, I'll keep the fire warm."),
                CompleteText =
                    Tr.T("Everything I asked for! Ah, the forest smells on these seeds... The old man's recipe calls for exactly this. Now the feast can truly begin. Thank you, friend. Here, a reward for your patience with a greedy old trader."),
                Rewards =
                {
                    new RewardDef("Coins", 250),
                    new RewardDef("Upgrader1Armor", 1),
                    new RewardDef("Fish1", 2),
                    new RewardDef("FishingBait", 5),
                    new RewardDef("IT_Ship_lantern_1", 1)
                },
                Objectives =
                {
                    new ObjectiveDef
                    {
                        // The Gather and TurnIn both need 3 AncientSeed, 15 Blueberries and 10
                        // CarrotSeeds, 28 items in all. These are the counts in Description;
                        // ProgressText names the items without numbers.
                        Text = Tr.T("Collect ingredients for Grimvald"),
                        Kind = ObjectiveKind.Gather,
                        Needs =
                        {
                            new RewardDef("AncientSeed", 3),
                            new RewardDef("Blueberries", 15),
                            new RewardDef("CarrotSeeds", 10)
                        }
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Return to Grimvald and hand over the ingredients"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs =
                        {
                            new RewardDef("AncientSeed", 3),
                            new RewardDef("Blueberries", 15),
                            new RewardDef("CarrotSeeds", 10)
                        }
                    }
                }
            });

            // a friendship errand: cooked fish as a peace offering, the stew reused as a dish
            all.Add(new QuestDef
            {
                Id = "grimvald_q6_rations",
                TraderId = "grimvald",
                Title = Tr.T("Rations for the Swamp"),
                MinReputation = 4,
                LockedText = Tr.T("You have done more for me than anyone on this island. Still, this errand goes to someone I would trust with my last barrel. Not yet, friend. Not quite yet."),
                PreReqId = "grimvald_q5_ingredients",

                Description =
                    Tr.T("The feast is over and I am still thinking about the stew. A man cooks one fish properly and suddenly he sees armies.\n\n" +
                    "Think about it, friend. There is a man in the swamp who fights draugr all day and eats mud-coloured porridge all night. Garvinia. He calls it an army. I call it a hunger with a banner. A quartermaster cannot watch that in silence.\n\n" +
                    "Take him six cooked fish, done the way the stew taught me. If they keep a march, I will send him a barrel a week. If they don't, I want to hear exactly how they failed, in his words. He will complain. That is how I will know he ate.\n\n" +
                    "And you will see the swamp, which is a reward all by itself. Bring a clothes peg."),

                ProgressText =
                    Tr.T("Six cooked fish, to Garvinia in the swamp. Cook them well, not crisp. He will pretend not to like it."),

                CompleteText =
                    Tr.T("He ate them all and complained about the salt? Splendid. That is the best review I have had in years.\n\nA barrel a week it is. Thank you, friend. Go on, take it, I never could keep coin in my pocket anyway."),

                Rewards =
                {
                    new RewardDef("Coins", 350),
                    new RewardDef("IT_RosemaryRoot", 1),
                    new RewardDef("Upgrader2Armor", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // Six FishCooked are needed here and again in the Deliver to garvinia. This
                        // quest is gated by reputation 4.
                        Text = Tr.T("Gather six cooked fish for Garvinia"),
                        Kind = ObjectiveKind.Gather,
                        Needs =
                        {
                            new RewardDef("FishCooked", 6)
                        }
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Take the rations to Garvinia in the swamp"),
                        Kind = ObjectiveKind.GoToTrader,
                        TargetTrader = "garvinia",
                        Radius = 25f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Give the rations to Garvinia"),
                        Kind = ObjectiveKind.Deliver,
                        TargetTrader = "garvinia",
                        Needs =
                        {
                            new RewardDef("FishCooked", 6)
                        },
                        Dialogue = Tr.T(
                            "Fish. Cooked. In the swamp, where everything tastes of mud and regret. Who sent this?\n\n" +
                            "Grimvald. The fisherman. Of course. He has been telling me for years that a man can march on something better than porridge.\n\n" +
                            "Hmph. It is... not bad. The salt is too much. Tell him the salt is too much. Tell him the rations are accepted. Tell him the army eats tonight, and if the army asks, I never said it was good."
                        )
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Report Garvinia's verdict to Grimvald"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // garvinia -> hrothgar: reputation-gated courier errand for arrows.
            all.Add(new QuestDef
            {
                Id = "garvinia_06_arrows_for_the_siege",
                TraderId = "garvinia",
                Title = Tr.T("Arrows for the Siege"),
                MinReputation = 4,
                LockedText = Tr.T("You have bled for this army. I have seen it. But an order under my seal goes only with a man I would put on my own flank, and I am not there yet. Earn it."),
                PreReqId = "garvinia_05_proof_of_worth",

                Description =
                    Tr.T("Bonemass is dead and the swamp has not gone quiet. It has gone careful. The dead gather under the stone again, more every night. I have seen a siege coming before. It looks exactly like this.\n\n" +
                    "I have men. I have shields. I have a banner. What I do not have is arrows, and you cannot hold a wall with speeches.\n\n" +
                    "There is a man in the mountains who sits in a fortress full of them. Hrothgar. A thief, a liar and the best quartermaster I ever cursed at. He owes me nothing, which is why I am writing instead of asking.\n\n" +
                    "Take him this order. Put it in his hand, not at his gate. Then come back and tell me what he said, word for word. With Hrothgar the insult is the answer."),

                ProgressText =
                    Tr.T("Hrothgar, in the mountain fortress. The order goes into his hand. Dress warm. A frozen courier delivers nothing."),

                CompleteText =
                    Tr.T("He said that? 'Tell the swamp rat his arrows are coming, and that he pays double for the ones that miss.' Hah. Then they are coming.\n\nThat is the first good news this swamp has heard in a year. Take this. An army remembers who carried its orders."),

                GiveOnAccept =
                {
                    new RewardDef("IT_GarviniaOrder", 1)
                },

                Requirements =
                {
                    Tr.T("Protection against the cold")
                },

                Rewards =
                {
                    new RewardDef("Coins", 350),
                    new RewardDef("Upgrader3Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // IT_GarviniaOrder is given on accept and consumed by the Deliver to
                        // hrothgar.
                        Text = Tr.T("Carry Garvinia's order to Hrothgar's fortress in the mountains"),
                        Kind = ObjectiveKind.GoToTrader,
                        TargetTrader = "hrothgar",
                        Radius = 25f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Put the order in Hrothgar's hand"),
                        Kind = ObjectiveKind.Deliver,
                        TargetTrader = "hrothgar",
                        Needs =
                        {
                            new RewardDef("IT_GarviniaOrder", 1)
                        },
                        Dialogue = Tr.T(
                            "An order. Under a seal. From the swamp. Somebody down there still thinks I take orders.\n\n" +
                            "Garvinia. Of course. Only he writes a begging letter like a death sentence. A siege, is it? And no arrows. A general with a banner and nothing to throw. Hah.\n\n" +
                            "Fine. He gets his arrows. Tell the swamp rat they are coming, and that he pays double for the ones that miss. And you, courier: you walked up my mountain and my wolves let you. I may have work for a pair of legs like that."
                        )
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring Hrothgar's answer back to Garvinia"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // mokra -> ylva: the delivery errand, reputation-gated. Obsidian from the frost woman
            all.Add(new QuestDef
            {
                Id = "mokra_06_mountain_glass",
                TraderId = "mokra_dzika",
                Title = Tr.T("Mountain Glass"),
                MinReputation = 4,
                LockedText = Tr.T("Ooh, I have such an errand for you, dearie, such an errand! But not yet. I only send people I know everything about, and you still have two or three secrets left. Hehehe. Come back when I have them."),
                PreReqId = "mokra_05_gossip_of_the_dead",

                Description =
                    Tr.T("Look at this knife, dearie. Look at it! Iron. It tears. A gut should open like a letter, in one line, so you can read what is inside. This one chews. Khh.\n\n" +
                    "There is only one thing that cuts tripe the way I like it: mountain glass. Obsidian. Black, cold, and sharper than my tongue, which is saying something. Hehehe.\n\n" +
                    "A woman up in the snow knaps the best of it. Ylva Frost. Quiet one. Talks to goats and stones and never to me, which is very rude. Go up to her and ask for a shard for old Mokra. And while you are there, look around. Who visits her. What hangs on her walls. Whether she really lives alone. For the cutting, you understand. Purely for the cutting."),

                ProgressText =
                    Tr.T("Ylva Frost, up in the mountains. One shard of her black glass. And keep your eyes open up there, dearie, I want every detail. Hehehe."),

                CompleteText =
                    Tr.T("Ohh, look at it. Look at that edge! It cuts the light, dearie. The guts will sing.\n\nAnd? AND? What did she say? Nothing? She just looked at you? Khh-khh-HA! That means she is hiding something enormous. I knew it. Here, take this, you earned it twice: once for the glass and once for the silence."),

                Requirements =
                {
                    Tr.T("Protection against the cold")
                },

                Rewards =
                {
                    new RewardDef("Coins", 350),
                    new RewardDef("IT_MugwortSeeds", 3),
                    new RewardDef("Upgrader3Armor", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // GoToTrader ylva_frost, then a Deliver with GiveItem IT_YlvaObsidian and
                        // no Needs, then a TurnIn needing that one shard. The Deliver asks for
                        // nothing, so the shard is the only item that changes hands. The same
                        // shape, GoToTrader then a Deliver with only a GiveItem, appears in
                        // hrothgar_05 and ylva_06. This is the sixth mokra quest, gated by
                        // mokra_05 and by MinReputation 4.
                        Text = Tr.T("Climb to Ylva Frost in the mountains"),
                        Kind = ObjectiveKind.GoToTrader,
                        TargetTrader = "ylva_frost",
                        Radius = 25f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Ask Ylva Frost for a shard of obsidian"),
                        Kind = ObjectiveKind.Deliver,
                        TargetTrader = "ylva_frost",
                        GiveItem = "IT_YlvaObsidian",
                        Dialogue = Tr.T(
                            "Mokra Dzika sent you. For glass.\n\n" +
                            "She wants it for cutting. I know what she cuts, and I know what she asks while she does it. You will tell her nothing about this place. There is nothing to tell.\n\n" +
                            "Here. One shard. I knapped it this morning, before the wind turned. It is sharper than anything she owns and quieter than anything she says.\n\n" +
                            "You climbed well. The mountain noticed. So did I."
                        )
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring the obsidian shard back to Mokra Dzika"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs =
                        {
                            new RewardDef("IT_YlvaObsidian", 1)
                        }
                    }
                }
            });

            // hrothgar -> introduction
            all.Add(new QuestDef
            {
                Id = "hrothgar_01_eyes_in_the_walls",
                TraderId = "hrothgar",
                Title = Tr.T("Eyes in the Walls"),

                Description =
                    Tr.T("You. Courier. Sit. No, don't sit. Walk.\n\n" +
                    "Easy work. Go round my walls. Four corners. Somebody watches me at night, through the stone. I can feel it on the back of my neck. Don't tell me it's the wind. The wind doesn't breathe.\n\n" +
                    "Look at the ground, look at the rock. Whatever stands out there leaves something behind. Everything does. Then come back when it is dark, to the place where you found it, and see who comes calling.\n\n" +
                    "And mind my rule: no blood inside my walls. Kill it out there."),

                ProgressText =
                    Tr.T("Four corners. Then come back when it's dark. Whatever watches me doesn't do it at noon."),

                CompleteText =
                    Tr.T("Fenrings. Thinking wolves. They were men once, before something on this mountain changed them.\n\n" +
                    "Men remember faces. Men hold grudges. So somebody sent them. Wolves don't spy. Men do.\n\n" +
                    "Take your coin. I need to think, and I think better when I'm not being looked at."),

                Requirements =
                {
                    Tr.T("Protection against the cold"),
                    Tr.T("A way to kill three Fenrings at night")
                },

                Rewards =
                {
                    new RewardDef("Coins", 250)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // A Trail with Count 4 and Radius 12 and no TrailFrom, Look or
                        // Investigate; the four matches the four corners in Description. The
                        // Inspect has Look blackfur with ReadTitle and ReadText and no GiveItem.
                        // ReachAtNight uses Radius 30. The KillGroup has no SiteKey, with Radius
                        // 40, Group fenrings, SpawnMin 38, SpawnMax 52 and one Fenring entry. With
                        // no PreReqId, this quest opens hrothgar's own chain, although garvinia_06
                        // and ragnar_02 also send the player to hrothgar.
                        Text = Tr.T("Walk round Hrothgar's fortress"),
                        Kind = ObjectiveKind.Trail,
                        Count = 4,
                        Radius = 12f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Look at what was left on the rock"),
                        Kind = ObjectiveKind.Inspect,
                        Look = "blackfur",
                        Prompt = Tr.T("Pick up the black fur"),
                        ReadTitle = Tr.T("Black fur"),
                        ReadText =
                        Tr.T("Black fur, long and coarse, caught on the stone at the height of a man's shoulder.\n\n" +
                        "No wolf stands that tall."),
                        Radius = 30f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Return to that spot at night"),
                        Kind = ObjectiveKind.ReachAtNight,
                        Radius = 30f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Kill the Fenrings before they reach the fortress"),
                        Kind = ObjectiveKind.KillGroup,
                        Radius = 40f,
                        Group = "fenrings",
                        SpawnMin = 38f,
                        SpawnMax = 52f,
                        Spawns =
                        {
                            new SpawnDef("Fenring", 3, 1)
                        }
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Report to Hrothgar"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // Gated by hrothgar_01. Requirements hold two display lines. The stolen plans come
            // from the Inspect, and the TurnIn needs one IT_StolenPlans. Rewards: 50 coins and one
            // Upgrader3Weapon.
            all.Add(new QuestDef
            {
                Id = "hrothgar_02_paper_cuts_deeper",
                TraderId = "hrothgar",
                Title = Tr.T("Paper Cuts Deeper"),
                PreReqId = "hrothgar_01_eyes_in_the_walls",

                Description =
                    Tr.T("They watched me. Now I read them.\n\n" +
                    "There is a frost cave not far from here where the howlers keep their dead and their paper. Cultists. They pray to the Mother on the peak and they write everything down, like all fanatics. Fulings carried half of that paper up from the plains for them; I have seen the tracks.\n\n" +
                    "Get in. Find their library. Bring me whatever is written about this fortress. I do not care what you kill on the way, as long as the paper stays dry."),

                ProgressText =
                Tr.T("The frost cave. Their library. Whatever is written down. And keep it dry, I can't read ice."),

                CompleteText =
                Tr.T("'The egg-thief smells of troll and dog.'\n\n" +
                "That's not me. That's Troldad. The old fool sold me that egg for a barrel of fish and a rope toy. He thought it was a pretty stone for his dog.\n\n" +
                "They think he robbed the nest. And they are going to kill him for my stock."),

                Requirements =
                {
                    Tr.T("Protection against the cold"),
                    Tr.T("A way through a frost cave")
                },

                Rewards =
                {
                    new RewardDef("Coins", 50),
                    new RewardDef("Upgrader3Weapon", 1)
                },
                Objectives =
                {
                    new ObjectiveDef
                    {
                        // Marker, EnterDungeon, Inspect, LeaveDungeon, TurnIn. The Inspect sets
                        // InDungeon, Look library, GiveItem IT_StolenPlans and Radius 60, the same
                        // Radius as the Marker and EnterDungeon. LeaveDungeon sits between the
                        // Inspect and the TurnIn, as it does between WaitInside and the KillGroup
                        // in rudy_05.
                        Text = Tr.T("Find the cultists' frost cave"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 60f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Enter the frost cave"),
                        Kind = ObjectiveKind.EnterDungeon,
                        Radius = 60f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Search the cultists' library"),
                        Kind = ObjectiveKind.Inspect,
                        InDungeon = true,
                        Look = "library",
                        Prompt = Tr.T("Search the wardrobe"),
                        GiveItem = "IT_StolenPlans",
                        Radius = 60f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Get out of the cave"),
                        Kind = ObjectiveKind.LeaveDungeon
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring the plans to Hrothgar"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("IT_StolenPlans", 1) }
                    }
                }
            });

            // Gated by hrothgar_02. GiveOnAccept hands over one IT_HrothgarEgg, the NeedItem of
            // the PlaceBait step. Requirements hold two display lines. Rewards: 100 coins, five
            // IT_MugwortSeeds and one Upgrader3Armor.
            all.Add(new QuestDef
            {
                Id = "hrothgar_03_the_egg_goes_home",
                TraderId = "hrothgar",
                Title = Tr.T("The Egg Goes Home"),
                PreReqId = "hrothgar_02_paper_cuts_deeper",

                Description =
                    Tr.T("I don't return goods. Ever. Write that down.\n\n" +
                    "But a dead troll pays no debts, and that dog of his would never forgive me. I have looked at this from every side and there is only one way it ends without a funeral.\n\n" +
                    "Take the egg. It is heavy and it will not go through a portal, so you carry it like I did: on your back, swearing. There is a nest up the slope. Put the egg in it. Let the Mother count it and call off her howlers."),

                ProgressText =
                    Tr.T("The nest, up the slope. Lay the egg in it and walk away. Don't stay to see who comes to count."),

                CompleteText =
                Tr.T("It's done? The howling stopped an hour ago.\n\n" +
                "First time in years I gave something back. I feel sick.\n\n" +
                "Don't tell Troldad. He would want to thank me, and I couldn't stand it."),

                GiveOnAccept =
                {
                    new RewardDef("IT_HrothgarEgg", 1)
                },

                Requirements =
                {
                    Tr.T("Protection against the cold"),
                    Tr.T("A long walk: the egg is heavy and takes no portal")
                },

                Rewards =
                {
                    new RewardDef("Coins", 100),
                    new RewardDef("IT_MugwortSeeds", 5),
                    new RewardDef("Upgrader3Armor", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // A Marker with Radius 60, then a PlaceBait with Look nest, NeedItem
                        // IT_HrothgarEgg, KeepObject and Radius 30, then a TurnIn with no Needs.
                        // PlaceBait is also used in rudy_03, where it sets SiteKey site; here no
                        // SiteKey is set. The egg comes only from GiveOnAccept and appears in no
                        // Needs list.
                        Text = Tr.T("Carry the egg up to the drake nest"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 60f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Lay the egg in the nest"),
                        Kind = ObjectiveKind.PlaceBait,
                        Look = "nest",
                        Prompt = Tr.T("Lay the egg in the nest"),
                        NeedItem = "IT_HrothgarEgg",

                        KeepObject = true,
                        Radius = 30f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Return to Hrothgar"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // hrothgar -> chore
            all.Add(new QuestDef
            {
                Id = "hrothgar_04_firewood",
                TraderId = "hrothgar",
                Title = Tr.T("Firewood for a Coward"),
                PreReqId = "hrothgar_03_the_egg_goes_home",

                Description =
                    Tr.T("I am not afraid. I am careful. There is a difference and it is about three walls thick.\n\n" +
                    "There's a cabin near the summit, my old hideout from the days when I still ran from people instead of wolves. I left a stack of good core wood there. Dry. Seasoned. Better than anything in this fortress.\n\n" +
                    "I would fetch it myself, but after the Fenrings... I like these walls. The way is marked. Follow the stones."),

                ProgressText =
                    Tr.T("Two marker stones, then the cabin. The wood is stacked outside. Thirty logs. I counted them when I left."),

                CompleteText =
                    Tr.T("Dry. Good. A man can think by a fire.\n\nMostly about leaving."),

                Requirements =
                {
                    Tr.T("Room for 30 Core Wood"),
                    Tr.T("Protection against the cold")
                },

                Rewards =
                {
                    new RewardDef("Coins", 175),
                    new RewardDef("Upgrader3Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // A Trail of Count 2 with Radius 15 and Look waymarker, the two marker
                        // stones of ProgressText. Then a ReachNear with Radius 60 and Observe 25,
                        // and an Inspect at SiteKey wood with Look woodstack, GiveItem RoundLog
                        // and GiveCount 30. The TurnIn needs 30 RoundLog. GiveCount and the TurnIn
                        // count are both 30 and should stay equal, matching the 30 in Requirements
                        // and ProgressText. Rewards: 175 coins and one Upgrader3Weapon.
                        Text = Tr.T("Follow the marker stones"),
                        Kind = ObjectiveKind.Trail,
                        Count = 2,
                        Radius = 15f,
                        Look = "waymarker"
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Find Hrothgar's old cabin"),
                        Kind = ObjectiveKind.ReachNear,
                        Radius = 60f,
                        Observe = 25f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Take the firewood"),
                        Kind = ObjectiveKind.Inspect,
                        SiteKey = "wood",
                        Look = "woodstack",
                        Prompt = Tr.T("Take the firewood"),
                        GiveItem = "RoundLog",
                        GiveCount = 30,
                        Radius = 30f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring 30 Core Wood to Hrothgar"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("RoundLog", 30) }
                    }
                }
            });

            // hrothgar -> ylva: frost brew.
            all.Add(new QuestDef
            {
                Id = "hrothgar_05_a_thief_dresses_warm",
                TraderId = "hrothgar",
                Title = Tr.T("A Thief Dresses Warm"),
                PreReqId = "hrothgar_04_firewood",
                Description =
                    Tr.T("I'm going back to trade. By which I mean taking things that are not nailed down.\n\n" +
                    "I can't stay behind a wall forever. But the pass will kill me before any wolf does. The frost woman on the other slope, Ylva, brews something that keeps the cold out of a man's bones.\n\n" +
                    "She won't sell to me. We have... history. She might to you. Don't mention the egg."),

                ProgressText =
                    Tr.T("Ylva Frost. Her frost brew. Ask nicely, and don't say my name more than once."),

                CompleteText =
                    Tr.T("She gave it? Didn't spit in it?\n\n...Don't answer that."),

                Requirements =
                {
                    Tr.T("Protection against the cold")
                },

                Rewards =
                {
                    new RewardDef("Coins", 250),
                    new RewardDef("IT_LavenderFlowers", 3),
                    new RewardDef("Upgrader3Armor", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // GoToTrader ylva_frost, then a Deliver with GiveItem IT_YlvaFrostMead and
                        // no Needs, then a TurnIn needing that one mead. This is the shape also
                        // used by mokra_06. The quest is gated by hrothgar_04 and has no
                        // GiveOnAccept. Rewards: 250 coins, three IT_LavenderFlowers and one
                        // Upgrader3Armor.
                        Text = Tr.T("Go to Ylva Frost"),
                        Kind = ObjectiveKind.GoToTrader,
                        TargetTrader = "ylva_frost",
                        Radius = 25f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Ask Ylva Frost for a frost brew"),
                        Kind = ObjectiveKind.Deliver,
                        TargetTrader = "ylva_frost",
                        GiveItem = "IT_YlvaFrostMead",
                        Dialogue = Tr.T(
                            "For Hrothgar.\n\n" +
                            "So he is leaving. Good. The mountain will be quieter.\n\n" +
                            "Take it. I do not brew it for him. I brew it so that he goes.")
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring the frost brew to Hrothgar"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("IT_YlvaFrostMead", 1) }
                    }
                }
            });

            // Gated by hrothgar_05 and by MinReputation 4 with LockedText. Nothing is given on
            // accept; the moonshine comes from the Inspect at ragnar_turnipson. Requirements hold
            // two display lines. Rewards: 350 coins and one Upgrader4Weapon.
            all.Add(new QuestDef
            {
                Id = "hrothgar_06_one_for_the_road",
                TraderId = "hrothgar",
                Title = Tr.T("One for the Road"),
                MinReputation = 4,
                LockedText = Tr.T("There is one more job. The kind I only give to people who have stolen for me before and kept quiet about it. You are close. Not there."),
                PreReqId = "hrothgar_05_a_thief_dresses_warm",

                Description =
                Tr.T("One last thing before I go.\n\n" +
                "There is a man on the plains, Ragnar, who distils a moonshine that could strip the paint off a longship. He keeps a bottle on his table and he never shares.\n\n" +
                "So don't ask him. Just bring it.\n\n" +
                "He spends half the day soaking in that tub of his. Sneak up to the table while he is in his tub. Sneak, I said. If he sees you reach for it standing up, he will watch that bottle like a hawk until the next day."),

                ProgressText =
                Tr.T("Ragnar's table. The bottle. Sneak to it while he's in his tub. If he catches you, wait a full day before you try again."),

                CompleteText =
                Tr.T("Hah! Stolen properly. Now it tastes right.\n\n" +
                "You have a future in this trade, courier. A short one, probably. Take this and drink to it."),

                Requirements =
                {
                    Tr.T("A boat to the plains"),
                    Tr.T("Light feet")
                },

                Rewards =
                {
                    new RewardDef("Coins", 350),
                    new RewardDef("Upgrader4Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // GoToTrader ragnar_turnipson, then an Inspect that also sets TargetTrader
                        // ragnar_turnipson, the only Inspect here with a TargetTrader. It sets
                        // NeedCrouch, Look moonshine, GiveItem IT_RagnarMoonshine, ReadTitle and
                        // FailText; it is the only objective with NeedCrouch or FailText. The
                        // TurnIn needs one IT_RagnarMoonshine.
                        Text = Tr.T("Sail to Ragnar on the plains"),
                        Kind = ObjectiveKind.GoToTrader,
                        TargetTrader = "ragnar_turnipson",
                        Radius = 25f
                    },

                    // no dialogue, the NPC only reacts to the steal, keeps the encounter surprising.
                    new ObjectiveDef
                    {
                        Text = Tr.T("Sneak to Ragnar's table while he is in his tub and steal the moonshine"),
                        Kind = ObjectiveKind.Inspect,
                        TargetTrader = "ragnar_turnipson",
                        Look = "moonshine",
                        Prompt = Tr.T("Steal the moonshine"),
                        GiveItem = "IT_RagnarMoonshine",
                        NeedCrouch = true,
                        ReadTitle = Tr.T("Ragnar"),
                        FailText = Tr.T(
                            "Oi. That's my bottle.\n\n" +
                            "I can see you, you know. I am in a tub, not in a coma.\n\n" +
                            "Hands off. And don't think I'll take my eyes off that table before tomorrow."),
                        Radius = 30f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring the moonshine to Hrothgar"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("IT_RagnarMoonshine", 1) }
                    }
                }
            });

            // Opens the ylva_frost chain with no PreReqId. No item is given or required at any
            // step. Requirements hold two display lines. Rewards: 250 coins, plus any shard the
            // loop appends.
            all.Add(new QuestDef
            {
                Id = "ylva_01_fire_that_should_not_burn",
                TraderId = "ylva_frost",
                Title = Tr.T("The Fire That Should Not Burn"),

                Description =
                Tr.T("Do not keep company with Hrothgar. He has broken enough of this mountain's quiet.\n\n" +
                "But that is not why I called you.\n\n" +
                "There is a camp in the snow that should not be there. Fulings. As cruel and as greedy as he is, come again to rob the mountain. Their fire burns day and night. It is not for warmth. It tells the others below where to climb.\n\n" +
                "Find the camp. Kill them. Then break the fire, so that nobody follows its light."),

                ProgressText =
                Tr.T("The Fuling camp, in the snow. Kill them, then break their fire. A dead camp with a burning fire is still an invitation."),

                CompleteText =
                Tr.T("The smoke is gone. Others will look up tonight, see no fire and turn back.\n\n" +
                "Thank you. The mountain is a little quieter. It will notice."),

                Requirements =
                {
                    Tr.T("Protection against the cold"),
                    Tr.T("A way to kill three Fulings")
                },

                Rewards =
                {
                    new RewardDef("Coins", 250)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // The steps are a Marker with Radius 60, a NearSite with Observe 35 and
                        // Radius 40, and a KillGroup with Radius 45, Group fulings, SpawnMin 3,
                        // SpawnMax 8 and two Goblin entries. They are followed by a DestroySite
                        // with Radius 40 and a TurnIn. None of these sets a SiteKey. DestroySite
                        // is used only here. The fight spawns use the Goblin id while the texts
                        // speak of Fulings; the spawns are matched by that id.
                        Text = Tr.T("Find the Fuling camp in the mountains"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 60f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Get close to the camp"),
                        Kind = ObjectiveKind.NearSite,
                        Observe = 35f,
                        Radius = 40f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Kill the Fulings"),
                        Kind = ObjectiveKind.KillGroup,
                        Radius = 45f,
                        Group = "fulings",
                        SpawnMin = 3f,
                        SpawnMax = 8f,
                        Spawns =
                        {
                            new SpawnDef("Goblin", 2, 1),
                            new SpawnDef("Goblin", 1, 2)
                        }
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Smash their signal fire"),
                        Kind = ObjectiveKind.DestroySite,
                        Radius = 40f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Return to Ylva Frost"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // Gated by ylva_01. There is no GiveOnAccept; the herbs come from the Deliver at
            // midka. Requirements hold two display lines. Rewards: 50 coins, five
            // IT_FoxgloveFlowers and one Upgrader3Weapon.
            all.Add(new QuestDef
            {
                Id = "ylva_02_what_the_scent_wakes",
                TraderId = "ylva_frost",
                Title = Tr.T("What the Scent Wakes"),
                PreReqId = "ylva_01_fire_that_should_not_burn",

                Description =
                Tr.T("The beasts of this mountain are restless. Hrothgar's doing, and the Fulings', and perhaps mine for watching too long. There is an old rite that calms them.\n\n" +
                "I need herbs for it, and they do not grow in snow. Midka has them, in the meadows. Go to her as you like, by portal if you must.\n\n" +
                "But the herbs must come back by sea. They will not pass through a portal, and that is a mercy. Midka will tell you why."),

                ProgressText =
                Tr.T("Midka has the herbs. Bring them back by sea. And if the water starts to move under you, do not stop to look."),

                CompleteText = Tr.T(
                "You smell of salt, and of something older.\n\n" +
                "They came for it, then. I am sorry. I did not think they would wake so far out.\n\n" +
                "But the herbs are here, and whole. That is what matters. Rest. You have earned more than I can pay."),

                Requirements =
                {
                    Tr.T("A ship"),
                    Tr.T("A way to survive what the herbs call up")
                },

                Rewards =
                {
                    new RewardDef("Coins", 50),
                    new RewardDef("IT_FoxgloveFlowers", 5),
                    new RewardDef("Upgrader3Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // GoToTrader midka, then a Deliver at midka with GiveItem IT_RiteHerbs and
                        // GiveCount 5. Then a SeaGauntlet with Item IT_RiteHerbs, TargetTrader
                        // midka and Radius 40, and a TurnIn needing 5 IT_RiteHerbs. GiveCount and
                        // the TurnIn count are both 5, so all five herbs handed out must reach the
                        // TurnIn. SeaGauntlet is used only in this quest.
                        Text = Tr.T("Go to Midka"),
                        Kind = ObjectiveKind.GoToTrader,
                        TargetTrader = "midka",
                        Radius = 25f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Ask Midka for Ylva's rite herbs"),
                        Kind = ObjectiveKind.Deliver,
                        TargetTrader = "midka",
                        GiveItem = "IT_RiteHerbs",
                        GiveCount = 5,
                        Dialogue = Tr.T(
                            "Ylva's rite herbs? I have them. Take them.\n\n" +
                            "And listen, friend: these draw trouble when they are handled wrong. The smell pulls the worst things out of their sleep. I have seen a field of them empty a forest.\n\n" +
                            "They won't go through a portal, so it is the sea for you. Keep the bag shut and keep moving. If something big comes up beside the boat, you don't have to fight it. You have to be somewhere else.")
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Sail the herbs back to Ylva Frost"),
                        Kind = ObjectiveKind.SeaGauntlet,
                        Item = "IT_RiteHerbs",
                        TargetTrader = "midka",
                        Radius = 40f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Give the herbs to Ylva Frost"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("IT_RiteHerbs", 5) }
                    }
                }
            });

            // Gated by ylva_02. No item is given on accept; the parchment comes from the Inspect.
            // Requirements hold one display line. Rewards: 100 coins and one Upgrader3Armor.
            all.Add(new QuestDef
            {
                Id = "ylva_03_the_words_for_calm",
                TraderId = "ylva_frost",
                Title = Tr.T("The Words for Calm"),
                PreReqId = "ylva_02_what_the_scent_wakes",

                Description =
                Tr.T("I have the herbs. I do not have the words.\n\n" +
                "There was a library once, in a stone tower above the tree line. The rite that calms the beasts of the mountain was written there. I knew it as a girl. I do not know it now, and a rite half remembered is worse than none.\n\n" +
                "The tower is a ruin and the dead walk in it. But parchment outlasts stone, if it lies out of the wind. Look on the ground."),

                ProgressText =
                Tr.T("The ruined tower. A parchment, on the ground, out of the wind. Bring it to me unread, if you can. You cannot. Nobody can."),

                CompleteText =
                Tr.T("Yes. This is it. Onions, turnips, the green rot, the hides...\n\n" +
                "And a warning at the end. They always put the warning at the end, where the ink is thin.\n\n" +
                "Never mind. I know the order now."),

                Requirements =
                {
                    Tr.T("Protection against the cold")
                },

                Rewards =
                {
                    new RewardDef("Coins", 100),
                    new RewardDef("Upgrader3Armor", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // A Marker and a ReachNear, both with Radius 60, the ReachNear with
                        // Observe 30. Then an Inspect with Look note and GiveItem
                        // IT_CalmingRecipe, whose ReadText lists 10 onions, 15 turnips, 3 green
                        // rot and 15 deer hides. Those four counts are the Needs of ylva_04: Onion
                        // 10, Turnip 15, Guck 3 and DeerHide 15. The parchment text and the next
                        // quest's lists therefore have to change together.
                        Text = Tr.T("Find the ruined tower"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 60f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Reach the ruined tower"),
                        Kind = ObjectiveKind.ReachNear,
                        Radius = 60f,
                        Observe = 30f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Find the old parchment"),
                        Kind = ObjectiveKind.Inspect,
                        Look = "note",
                        Prompt = Tr.T("Pick up the parchment"),
                        GiveItem = "IT_CalmingRecipe",
                        ReadTitle = Tr.T("The Rite of Calm"),
                        ReadText =
                            "The Rite of Calm, as it was sung above the tree line.\n\n" +
                            "Ten onions for tears.\n" +
                            "Fifteen turnips for the earth.\n" +
                            "Three of the green rot, for what sleeps below.\n" +
                            "Fifteen hides of the deer, for the beasts must know what was taken from them.\n\n" +
                            "Burn the herbs last.\n" +
                            "Do not burn them first.\n" +
                            "Do not.",
                        Radius = 30f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring the parchment to Ylva Frost"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("IT_CalmingRecipe", 1) }
                    }
                }
            });

            // Gated by ylva_03. The player supplies every item. Rewards: 175 coins, two
            // IT_RosemaryRoot and one Upgrader3Weapon.
            all.Add(new QuestDef
            {
                Id = "ylva_04_roots_for_the_rite",
                TraderId = "ylva_frost",
                Title = Tr.T("Roots for the Rite"),
                PreReqId = "ylva_03_the_words_for_calm",

                Description =
                Tr.T("The rite asks for things of the low lands. Tears, earth, rot and what was taken from the beasts.\n\n" +
                "Ten onions. Fifteen turnips. Three of the green rot that grows on the swamp trees. Fifteen hides of the deer.\n\n" +
                "I cannot leave the mountain while it is like this. Bring them to me, and I will do the rest tonight."),

                ProgressText =
                Tr.T("Ten onions, fifteen turnips, three guck, fifteen deer hides. Nothing may be missing. The rite does not forgive a short measure."),

                CompleteText = Tr.T(
                "Everything it asks for.\n\n" +
                "Tonight, then. Stay off the summit until morning."),

                Rewards =
                {
                    new RewardDef("Coins", 175),
                    new RewardDef("IT_RosemaryRoot", 2),
                    new RewardDef("Upgrader3Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // The Gather and TurnIn both need 10 Onion, 15 Turnip, 3 Guck and 15
                        // DeerHide, 43 items in all. These are the counts in ylva_03's parchment
                        // and in this quest's Description and ProgressText.
                        Text = Tr.T("Gather what the rite asks for"),
                        Kind = ObjectiveKind.Gather,
                        Needs =
                        {
                            new RewardDef("Onion", 10),
                            new RewardDef("Turnip", 15),
                            new RewardDef("Guck", 3),
                            new RewardDef("DeerHide", 15)
                        }
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring everything to Ylva Frost"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs =
                        {
                            new RewardDef("Onion", 10),
                            new RewardDef("Turnip", 15),
                            new RewardDef("Guck", 3),
                            new RewardDef("DeerHide", 15)
                        }
                    }
                }
            });

            // Ylva -> Ylva: penance. The rite went wrong, the mountain answered back.
            all.Add(new QuestDef
            {
                Id = "ylva_05_what_the_mountain_answered",
                TraderId = "ylva_frost",
                Title = Tr.T("What the Mountain Answered"),
                PreReqId = "ylva_04_roots_for_the_rite",

                Description =
                Tr.T("It went wrong.\n\n" +
                "I burned the herbs first. The parchment said last. I read it, I knew it, and my hands did it the other way, as if somebody else held them.\n\n" +
                "I heard the summit scream.\n\n" +
                "Go up. I cannot. Tell me what I have done."),

                ProgressText =
                Tr.T("The summit. Go and look. Whatever is up there, it is there because of me."),

                CompleteText = Tr.T(
                "Drakes, wolves, and things from under the stone. All at once. All angry.\n\n" +
                "I wanted calm and I woke everything.\n\n" +
                "Hrothgar broke the mountain's quiet with greed. I have broken it with care. I do not know which is worse."),

                Requirements =
                {
                    Tr.T("Protection against the cold"),
                    Tr.T("A way to fight drakes, wolves and bats")
                },

                Rewards =
                {
                    new RewardDef("Coins", 250),
                    new RewardDef("Upgrader3Armor", 1),
                    new RewardDef("IT_Ship_lantern_dn_1", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // Marker with Radius 60, NearSite with Radius 60 and Observe 25,
                        // KillGroup, TurnIn. The KillGroup has Radius 60, Group summit, SpawnMin
                        // 14 and SpawnMax 26. It has one Spawns entry, for Hatchling, and an
                        // Extras list with Wolf and Bat; it is the only objective here with
                        // Extras. Its Text names the drake as the kill and wolves and bats as
                        // company, matching which names sit in Spawns and which in Extras. Rewards
                        // include IT_Ship_lantern_dn_1.
                        Text = Tr.T("Climb toward the summit"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 60f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Reach the summit"),
                        Kind = ObjectiveKind.NearSite,
                        Radius = 60f,
                        Observe = 25f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Kill the drake (wolves and bats attack with it)"),
                        Kind = ObjectiveKind.KillGroup,
                        Radius = 60f,
                        Group = "summit",
                        SpawnMin = 14f,
                        SpawnMax = 26f,
                        Spawns =
                        {
                            new SpawnDef("Hatchling", 1, 2)
                        },
                        Extras =
                        {
                            new SpawnDef("Wolf", 2, 1),
                            new SpawnDef("Bat", 15, 1)
                        }
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Report to Ylva Frost"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // Gated by ylva_05 and by MinReputation 4 with LockedText. Nothing is given on accept;
            // the herbs come from the Deliver at bjarki_goldtooth. Requirements hold A boat to the
            // plains. Rewards: 350 coins, five IT_SunflowerSeeds and one Upgrader4Armor.
            all.Add(new QuestDef
            {
                Id = "ylva_06_to_mend_what_i_woke",
                TraderId = "ylva_frost",
                Title = Tr.T("To Mend What I Woke"),
                MinReputation = 4,
                LockedText = Tr.T("I have one more thing to ask, and it is the hardest: to carry my mistake to a stranger. I only ask that of someone the mountain knows well. It does not know you well enough yet."),
                PreReqId = "ylva_05_what_the_mountain_answered",

                Description =
                Tr.T("I will not try the rite again with the same herbs. They did what Midka said they would.\n\n" +
                "There is a man on the plains, Bjarki, who grows what I should have used from the start. Gentle things. Things that put a beast to sleep instead of calling it.\n\n" +
                "Go to him. Ask for his herbs. Tell him it is for the mountain, not for me. He owes me nothing, but he may owe the mountain something. Most people do."),

                ProgressText =
                Tr.T("Bjarki, on the plains. His herbs. Say it is for the mountain."),

                CompleteText = Tr.T(
                "These are the right ones. I can tell by the smell: there is no hunger in it.\n\n" +
                "I will do it properly this time. Last, not first.\n\n" +
                "Thank you. For all of it. The mountain will remember you kindly, which is more than it does for me."),

                Requirements =
                {
                    Tr.T("A boat to the plains")
                },

                Rewards =
                {
                    new RewardDef("Coins", 350),
                    new RewardDef("IT_SunflowerSeeds", 5),
                    new RewardDef("Upgrader4Armor", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // GoToTrader and Deliver with TargetTrader bjarki_goldtooth, the TraderId
                        // of the bjarki_ quests. The Deliver has GiveItem IT_BjarkiHerbs and no
                        // Needs. The TurnIn back at ylva_frost needs one IT_BjarkiHerbs, so the
                        // GiveItem and the Needs entry must name the same id.
                        Text = Tr.T("Sail to Bjarki on the plains"),
                        Kind = ObjectiveKind.GoToTrader,
                        TargetTrader = "bjarki_goldtooth",
                        Radius = 25f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Ask Bjarki for his calming herbs"),
                        Kind = ObjectiveKind.Deliver,
                        TargetTrader = "bjarki_goldtooth",
                        GiveItem = "IT_BjarkiHerbs",
                        Dialogue = Tr.T(
                            "For the mountain, eh? Not for the frost woman?\n\n" +
                            "Hah. She would say that. Proud as a goat on a ledge.\n\n" +
                            "Here. Dried in the shade, never in the sun. They put my lox to sleep, they'll do for her drakes. Tell her to burn them last. She'll know what I mean.")
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring Bjarki's herbs to Ylva Frost"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("IT_BjarkiHerbs", 1) }
                    }
                }
            });

            // Opens the ragnar_turnipson chain with no PreReqId. The player supplies every item,
            // and nothing is given on accept. Requirements hold one display line. Rewards: 300
            // coins only, plus any shard.
            all.Add(new QuestDef
            {
                Id = "ragnar_01_bubbles_and_dwarves",
                TraderId = "ragnar_turnipson",
                Title = Tr.T("Bubbles and Dwarves"),
                Description =
                    Tr.T("Sit. Not there, that is the dog's chair. Here, next to the barrel.\n\n" +
                    "I am bored of my own moonshine. Yes, it is the best on the plains, maybe in all of Valheim. It just sits in the glass, flat and honest, like a priest. I want one that bites back. Fizzy. Thick as honey. A moonshine so strong it lays out a dwarf, and he thanks me for it.\n\n" +
                    "For that I need things. Fifteen cloudberries from the plains and fifteen barley: the easy part. The rest does not grow here. Three magecaps and five guck, from some land across the sea that nobody has bothered to name, because nobody who went there came back to name it. Take a ship. Take a bucket.\n\n" +
                    "And understand, friend: I do not give my recipes to a pair of boots with opinions. Show me what you are made of, and I may treat you like a man worth doing business with."),

                ProgressText =
                    Tr.T("Fifteen cloudberries, fifteen barley, three magecaps and five guck. The last two come from across the sea. Do not taste the guck. I did. Once."),

                CompleteText =
                    Tr.T("Ha! All of it, and all of your fingers. That is more than the last fellow managed.\n\n" +
                    "Look at these magecaps. Look at the guck... no, do not look at the guck.\n\n" +
                    "Tonight the still sings. And you, friend, are not a pair of boots anymore."),

                Requirements =
                {
                    Tr.T("A ship to the land across the sea")
                },

                Rewards =
                {
                    new RewardDef("Coins", 300)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // The Gather and TurnIn both need 15 Cloudberry, 15 Barley, 3
                        // MushroomMagecap and 5 Guck, 38 items in all. These are the counts in
                        // Description and ProgressText.
                        Text = Tr.T("Gather what Ragnar's new batch needs"),
                        Kind = ObjectiveKind.Gather,
                        Needs =
                        {
                            new RewardDef("Cloudberry", 15),
                            new RewardDef("Barley", 15),
                            new RewardDef("MushroomMagecap", 3),
                            new RewardDef("Guck", 5)
                        }
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring everything to Ragnar"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs =
                        {
                            new RewardDef("Cloudberry", 15),
                            new RewardDef("Barley", 15),
                            new RewardDef("MushroomMagecap", 3),
                            new RewardDef("Guck", 5)
                        }
                    }
                }
            });

            // ragnar -> hrothgar: the measuring cylinder loan.
            all.Add(new QuestDef
            {
                Id = "ragnar_02_borrowed_measure",
                TraderId = "ragnar_turnipson",
                Title = Tr.T("A Borrowed Measure"),
                PreReqId = "ragnar_01_bubbles_and_dwarves",

                Description =
                    Tr.T("A batch like this cannot be measured by eye, or by thumb, or by the amount of swearing. It needs a measuring cylinder. A proper one, glass, with little lines on it.\n\n" +
                    "I had one. I lent it to Hrothgar, up in the mountains, years ago. He said he needed to measure something very precisely. I never asked what. I should have asked.\n\n" +
                    "Go up and ask for it back. He is a thief, a coward and a good customer, in that order, and he will make it difficult. Be polite. Bring a sword in case politeness does not work."),

                ProgressText =
                    Tr.T("Hrothgar has my measuring cylinder. He will not give it up easily. He never gives up anything easily, except the truth, when he is frightened."),

                CompleteText =
                Tr.T("My cylinder! Look at the little lines! Not a scratch, and I would not put it past him to have drunk from it.\n\n" +
                "You walked a long way for a piece of glass. I will remember that. I remember very little, so it is a compliment."),

                Requirements =
                    {
                        Tr.T("A long way on foot or by ship: the mountains, the swamp and back")
                    },

                Rewards =
                    {
                        new RewardDef("Coins", 50),
                        new RewardDef("IT_LavenderFlowers", 5),
                        new RewardDef("Upgrader4Weapon", 1)
                    },

                Objectives =
                    {
                        new ObjectiveDef
                        {
                            // Eleven steps passing items around a loop of traders. The order is
                            // hrothgar, mokra_dzika, ragnar_turnipson, mokra_dzika again, hrothgar
                            // again, each a GoToTrader then a Deliver, ending in a TurnIn to
                            // ragnar. The first two Delivers carry only Dialogue. The ragnar
                            // Deliver gives IT_MokraFlyTrap, which the next mokra Deliver needs
                            // while giving IT_DragonRepellent. The hrothgar Deliver needs that
                            // repellent and gives IT_MeasuringCylinder, which the TurnIn needs.
                            // Reordering or removing a step would leave a Deliver needing an item
                            // no earlier step gives.
                            Text = Tr.T("Go to Hrothgar in the mountains"),
                            Kind = ObjectiveKind.GoToTrader,
                            TargetTrader = "hrothgar",
                            Radius = 25f
                        },

                        new ObjectiveDef
                        {
                            Text = Tr.T("Ask Hrothgar for Ragnar's measuring cylinder"),
                            Kind = ObjectiveKind.Deliver,
                            TargetTrader = "hrothgar",
                            Dialogue = Tr.T(
                                "Ragnar's glass. Of course. Everything comes back to Ragnar's glassware.\n\n" +
                                "Yes, I have it. No, you cannot have it. Not for nothing. There is a swamp woman, Mokra Dzika, who has my dragon repellent. I lent it to her for one night. That was in the spring.\n\n" +
                                "Bring it back and the cylinder is yours. And do not tell Ragnar what I measured with it.")
                        },

                        new ObjectiveDef
                        {
                            Text = Tr.T("Go to Mokra Dzika in the swamp"),
                            Kind = ObjectiveKind.GoToTrader,
                            TargetTrader = "mokra_dzika",
                            Radius = 25f
                        },
                        new ObjectiveDef
                        {
                            Text = Tr.T("Ask Mokra Dzika for Hrothgar's dragon repellent"),
                            Kind = ObjectiveKind.Deliver,
                            TargetTrader = "mokra_dzika",
                            Dialogue = Tr.T(
                                "Hrothgar's repellent? Hehehe. Dearie, dearie. Yes, I have it, on the shelf with the other things people forget to take back.\n\n" +
                                "But it is a trade, you see. Everything is a trade. I lent my fly-eater to that moonshine man on the plains, Ragnar, for his pretty flowers, and it has not come home since. Bring me my fly-eater and the repellent is yours.")
                        },
                        new ObjectiveDef
                        {
                            Text = Tr.T("Go back to Ragnar on the plains"),
                            Kind = ObjectiveKind.GoToTrader,
                            TargetTrader = "ragnar_turnipson",
                            Radius = 25f
                        },
                        new ObjectiveDef
                        {
                            Text = Tr.T("Ask Ragnar for Mokra's fly-eater"),
                            Kind = ObjectiveKind.Deliver,
                            TargetTrader = "ragnar_turnipson",
                            GiveItem = "IT_MokraFlyTrap",
                            Dialogue = Tr.T(
                                "Mokra's fly-eater? Oh. Oh, is that where that went. It is in the shed. It is... a little full. I washed it. Mostly.\n\n" +
                                "Take it. Tell her I am sorry about the smell. Tell her it was the flowers.")
                        },
                        new ObjectiveDef
                        {
                            Text = Tr.T("Bring the fly-eater to Mokra Dzika"),
                            Kind = ObjectiveKind.GoToTrader,
                            TargetTrader = "mokra_dzika",
                            Radius = 25f
                        },
                        new ObjectiveDef
                        {
                            Text = Tr.T("Give Mokra Dzika her fly-eater"),
                            Kind = ObjectiveKind.Deliver,
                            TargetTrader = "mokra_dzika",
                            Needs = { new RewardDef("IT_MokraFlyTrap", 1) },
                            GiveItem = "IT_DragonRepellent",
                            Dialogue = Tr.T(
                                "My fly-eater! My beautiful fly-eater! It is full of... khh. Do not tell me. Hehehe, I do not want to know. Ragnar always did have a way with flies.\n\n" +
                                "Here, dearie, Hrothgar's repellent, as promised. It smells of burnt dragon. Give it to the thief, and tell him he owes me a story.")
                        },
                        new ObjectiveDef
                        {
                            Text = Tr.T("Bring the dragon repellent to Hrothgar"),
                            Kind = ObjectiveKind.GoToTrader,
                            TargetTrader = "hrothgar",
                            Radius = 25f
                        },
                        new ObjectiveDef
                        {
                            Text = Tr.T("Give Hrothgar his dragon repellent"),
                            Kind = ObjectiveKind.Deliver,
                            TargetTrader = "hrothgar",
                            Needs = { new RewardDef("IT_DragonRepellent", 1) },
                            GiveItem = "IT_MeasuringCylinder",
                            Dialogue = Tr.T(
                                "My repellent. She kept it. Of course she kept it.\n\n" +
                                "Fine. A deal is a deal, even when it is shameful. Take your glass. Tell Ragnar we are even.\n\n" +
                                "...We are not even.")
                        },
                        new ObjectiveDef
                        {
                            Text = Tr.T("Bring the measuring cylinder to Ragnar"),
                            Kind = ObjectiveKind.TurnIn,
                            Needs = { new RewardDef("IT_MeasuringCylinder", 1) }
                        }
                    }
            });

            // ragnar -> furnace errand: fine wood, three furnaces
            all.Add(new QuestDef
            {
                Id = "ragnar_03_fine_wood",
                TraderId = "ragnar_turnipson",
                Title = Tr.T("Fine Wood for a Fine Fire"),
                PreReqId = "ragnar_02_borrowed_measure",

                Description =
                Tr.T("The still is thirsty and the three furnaces behind my house are cold. A batch like this wants clean, slow, even heat. Not pine. Not birch. Fine wood: the dear kind, that burns with manners.\n\n" +
                "Twenty fine wood into each of the three furnaces. Sixty in all. Yes, I know. I never said it was cheap to be a genius.\n\n" +
                "They stand behind the house, in a row, the ones with the soot on. Throw it in and let it catch."),

                ProgressText =
                Tr.T("Twenty fine wood for each of the three furnaces behind my house. Sixty in all. Do not mix it up with the firewood, I can tell."),

                CompleteText =
                Tr.T("Three even glows in a row. Listen to the still... it is humming. It has not hummed since the war.\n\n" +
                "I will say it once: you are good for the business, friend."),

                Requirements =
                {
                    Tr.T("60 Fine Wood")
                },

                Rewards =
                {
                    new RewardDef("Coins", 100),
                    new RewardDef("IT_SunflowerSeeds", 5),
                    new RewardDef("Upgrader4Armor", 1)
                },

                Objectives =
            {
                new ObjectiveDef
                    {
                        // A Stoke with Count 3, NeedItem FineWood, GiveCount 20 and Radius 45.
                        // Three furnaces at 20 each makes 60, the figure in Requirements,
                        // Description and ProgressText, and the Prompt repeats the 20. Count,
                        // GiveCount and those texts change together. Here GiveCount is paired with
                        // NeedItem, while in hrothgar_04 and ylva_02 it is paired with GiveItem.
                        Text = Tr.T("Stoke the three furnaces behind Ragnar's house with Fine Wood"),
                        Kind = ObjectiveKind.Stoke,
                        Count = 3,
                        NeedItem = "FineWood",
                        GiveCount = 20,
                        Radius = 45f,
                        Prompt = Tr.T("Stoke with 20 Fine Wood")
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Tell Ragnar the furnaces are lit"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // Gated by ragnar_03. No item is given or required. Requirements hold one display
            // line. Rewards: 175 coins, two IT_RosemaryRoot and one Upgrader4Weapon.
            all.Add(new QuestDef
            {
                Id = "ragnar_04_the_smell_gets_out",
                TraderId = "ragnar_turnipson",
                Title = Tr.T("The Smell Gets Out"),
                PreReqId = "ragnar_03_fine_wood",

                Description =
                Tr.T("Remember the smell in the yard? It carries. All the way to the Fuling camp, and now every beast on the plains thinks my yard is a tavern. They arrive at night and stand there, sniffing. It is rude.\n\n" +
                "The worst of it is at the camp nearest my house. They keep sending two berserkers to look at my fence. Big ones, one star each. I want them dealt with.\n\n" +
                "Go to the Fuling camp that lies nearest to me. I marked it on your map. And do not take anything to drink. Anything at all."),

                ProgressText =
                Tr.T("The Fuling camp nearest my house. Two berserkers will come out to meet you, and the rest of the camp will not be pleased. Do not drink the moonshine before you go."),

                CompleteText = Tr.T(
                "Two berserkers. And you came back smelling of smoke instead of moonshine. I am almost impressed.\n\n" +
                "The yard is quiet. It is the first quiet night in a month."),

                Requirements =
                {
                    Tr.T("A way to fight a Fuling camp and two berserkers")
                },

                Rewards =
                {
                    new RewardDef("Coins", 175),
                    new RewardDef("IT_RosemaryRoot", 2),
                    new RewardDef("Upgrader4Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // A Marker with Radius 60, then a NearSite with Observe 55 and Radius 60.
                        // Then a KillGroup with Radius 70, Group berserkers, SpawnMin 14, SpawnMax
                        // 30 and one GoblinBrute entry, then a TurnIn. No step sets a SiteKey. The
                        // NearSite's Observe 55 is the largest Observe in this list.
                        Text = Tr.T("Find the Fuling camp nearest to Ragnar"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 60f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Get close to the camp"),
                        Kind = ObjectiveKind.NearSite,
                        Observe = 55f,
                        Radius = 60f
                    }, 
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Kill the two berserkers that come out of the camp"),
                        Kind = ObjectiveKind.KillGroup,
                        Radius = 70f,
                        Group = "berserkers",
                        SpawnMin = 14f,
                        SpawnMax = 30f,
                        Spawns =
                        {
                            new SpawnDef("GoblinBrute", 2, 2)
                        }
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Report to Ragnar"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // Gated by ragnar_04. Requirements hold two display lines. The book comes from the
            // TarBook step. Rewards list four entries: 250 coins, one IT_PressCrank, one
            // Upgrader4Armor and one IT_Ship_lantern_hooded_1.
            all.Add(new QuestDef
            {
                Id = "ragnar_05_book_at_the_bottom",
                TraderId = "ragnar_turnipson",
                Title = Tr.T("The Book at the Bottom"),
                PreReqId = "ragnar_04_the_smell_gets_out",

                Description =
                Tr.T("Friend. I am in trouble. I lost the book.\n\n" +
                "THE book. The one I always carry. Never out of reach, never out of my sight, so that nobody could steal it. And now it is gone. And lately things have been vanishing from my house. A spoon. A barrel. A sock. But I may be exaggerating. I do that when I drink.\n\n" +
                "I went to a meeting, you know. AAA. With the trolls and the greydwarfs. We sat in a circle and shared. It gave nothing, so I stopped going. I still drink. But I have a fine sauna now!\n\n" +
                "The last time I held the book, I was out walking, to clear my head, and I leaned over a tar pit. The nearest one. I think it fell in. Go and look. The tar does not leave by itself: it needs room. Dig round the pit, let it spread out, and the book will come up. Take a pickaxe. I do not care how long it takes."),

                ProgressText =
                Tr.T("The nearest tar pit. Dig round it with a pickaxe or a hoe, let the tar spread out, and the book will come up. Tar is slow. So is a man with a shovel."),

                CompleteText =
                Tr.T("My book! Black with tar and... it still smells of me. Oh, you beautiful, tar-stained book.\n\n" +
                "I know the words by heart anyway. But it is mine. You do not know how much it is mine."),

                Requirements =
                {
                    Tr.T("A pickaxe or a hoe to dig with"),
                    Tr.T("Patience")
                },

                Rewards =
                {
                    new RewardDef("Coins", 250),
                    new RewardDef("IT_PressCrank", 1),
                    new RewardDef("Upgrader4Armor", 1),
                    new RewardDef("IT_Ship_lantern_hooded_1", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // A Marker and a TarBook, both with Radius 45. The TarBook carries a
                        // Prompt and GiveItem IT_RagnarBook, and the TurnIn needs that one book.
                        // TarBook is used only in this quest.
                        Text = Tr.T("Find the tar pit nearest to Ragnar"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 45f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Dig round the tar pit so that the tar spreads out and uncovers the book, then take it"),
                        Kind = ObjectiveKind.TarBook,
                        Prompt = Tr.T("Take the book"),
                        GiveItem = "IT_RagnarBook",
                        Radius = 45f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring the book back to Ragnar"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("IT_RagnarBook", 1) }
                    }
                }
            });

            // Gated by ragnar_05 and by MinReputation 4 with LockedText. GiveOnAccept hands over
            // one IT_RagnarLetter, which the Deliver to grelka needs. Requirements hold two
            // display lines. Rewards: 350 coins and one Upgrader4Weapon.
            all.Add(new QuestDef
            {
                Id = "ragnar_06_letter_for_grelka",
                TraderId = "ragnar_turnipson",
                Title = Tr.T("A Letter for Grelka"),
                MinReputation = 4,
                LockedText = Tr.T("There is one more thing I could ask. A delicate thing. The kind you only ask of a man who has seen you at your worst and did not laugh. You have not seen me at my worst yet. Come back later."),
                PreReqId = "ragnar_05_book_at_the_bottom",

                Description =
                Tr.T("(hic) Friend. FRIEND. Sit. No, I will stand. I stand very well.\n\n" +
                "You found my book. You pumped the pit. You are one of mine now, I trust you, I trust you with a thing.\n\n" +
                "There is a woman. In the Mistlands. Grelka. A warrior. Axes the size of a door. I have loved her from afar for a long time. Very far. With the aid of a telescope.\n\n" +
                "I wrote her a letter. A love letter. I cannot give it to her, my knees do not work in that direction. So you will take it, and you will put it in her hand.\n\n" +
                "But you will NOT read it. It is confidential! If I see you open it, I will shout. I will shout very loudly. Go at least two hundred paces away before you even look at it."),

                ProgressText =
                Tr.T("Do not open the letter near me. Two hundred paces at least. Then give it to Grelka in the Mistlands, by hand. By HAND."),

                CompleteText =
                Tr.T("She... she what? She laughed? With joy?\n\n" +
                "And three carapace. A trophy of valour and devotion. She gave them to you, for me?\n\n" +
                "(hic) She feels the same! I KNEW it. I felt it in my turnips. Oh, friend. You do not know what this means.\n\n" +
                "Take your reward. Take all of it. I am going to lie down by the tar pit and be happy."),

                Requirements =
                {
                    Tr.T("A way to the Mistlands"),
                    Tr.T("Three Carapace")
                },

                GiveOnAccept =
                {
                    new RewardDef("IT_RagnarLetter", 1)
                },

                Rewards =
                {
                    new RewardDef("Coins", 350),
                    new RewardDef("Upgrader4Weapon", 1)
                },
                Objectives =
                {
                    new ObjectiveDef
                    {
                        // ReadLetter comes first, with no fields besides Text and Kind; the 200 m
                        // in its Text is not a field. midka_q2 is the only other quest using
                        // ReadLetter. Next come a GoToTrader to grelka and a Deliver needing
                        // IT_RagnarLetter, then a Gather of 3 Carapace and a TurnIn needing 3
                        // Carapace. The Deliver sets no GiveItem, so the Carapace come from the
                        // Gather step, not from grelka.
                        Text = Tr.T("Go 200 m away from Ragnar and read the letter"),
                        Kind = ObjectiveKind.ReadLetter
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Take the letter to Grelka in the Mistlands"),
                        Kind = ObjectiveKind.GoToTrader,
                        TargetTrader = "grelka",
                        Radius = 25f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Give Ragnar's letter to Grelka"),
                        Kind = ObjectiveKind.Deliver,
                        TargetTrader = "grelka",
                        Needs =
                        {
                            new RewardDef("IT_RagnarLetter", 1)
                        },
                        Dialogue = Tr.T(
                            "A letter. From the turnip man. Hahaha... let me see.\n\n" +
                            "'Thou art more lovely and more drunk'... Is that Shakespeare? Is that supposed to be Shakespeare? There are little faces in it. Why are there little faces?\n\n" +
                            "I would sweep him off the plains with one hand, and I want nothing to do with that drunk and his tub. Nothing.\n\n" +
                            "Now go. Back to the plains with you, and leave me my axes.")
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Gather three Carapace and lie to Ragnar"),
                        Kind = ObjectiveKind.Gather,
                        Needs = { new RewardDef("Carapace", 3) }
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Lie to Ragnar: tell him Grelka is delighted and give him the Carapace"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("Carapace", 3) }
                    }
                }
            });

            // grelka -> mistlands lore: an Infested Mine and the rune stone.
            all.Add(new QuestDef
            {
                Id = "grelka_01_lost_runes",
                TraderId = "grelka",
                Title = Tr.T("The Lost Runes"),

                Description =
                Tr.T("You stand steadier than most who wander up here without an axe in each hand. Good. I have a use for that.\n\n" +
                "The Dvergr who still dig in the old mines owe me a favor, and favors are currency. But before any of them will speak business with me again, they want something done: there is a rune stone of theirs, lost when a tunnel collapsed, buried in one of the mines the Seekers have since claimed. Read it properly, the Dvergr way, and it will yield up the core sealed inside it.\n\n" +
                "Find the entrance. Go down. Read the stone. Try not to die to something with too many legs."),

                ProgressText =
                Tr.T("Somewhere down in the mine, among the Seekers. The Dvergr do not forget what they are owed, and neither do I."),

                CompleteText =
                Tr.T("The runes. Still legible, even. They will be pleased, and a pleased Dvergr opens doors a sword cannot.\n\n" +
                "This is the start of something, friend. Do not waste it."),

                Requirements =
                {
                    Tr.T("A way through an Infested Mine")
                },

                Rewards =
                {
                    new RewardDef("Coins", 220)
                },

                Objectives =
                {
                    // go to the mine entrance
                    new ObjectiveDef
                    {
                        // The grelka chain starts here with no PreReqId. The Marker and ReachNear
                        // use Radius 55, the ReachNear with Observe 30, and the EnterDungeon uses
                        // Radius 55 too. Then comes an Inspect with InDungeon, Look runetablet,
                        // GiveItem IT_GrelkaMistCore and a ReadText, and a TurnIn needing that
                        // core. Rewards: 220 coins only.
                        Text = Tr.T("Search for the mine entrance the Dvergr spoke of"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 55f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Find the entrance to the Infested Mine"),
                        Kind = ObjectiveKind.ReachNear,
                        Radius = 55f,
                        Observe = 30f
                    },

                    // enter the mine
                    new ObjectiveDef
                    {
                        Text = Tr.T("Go down into the mine"),
                        Kind = ObjectiveKind.EnterDungeon,
                        Radius = 55f
                    },

                    // read the rune stone
                    new ObjectiveDef
                    {
                        Text = Tr.T("Search the mine for the Dvergr rune stone"),
                        Kind = ObjectiveKind.Inspect,
                        InDungeon = true,
                        Look = "runetablet",
                        Prompt = Tr.T("Read the rune stone"),
                        GiveItem = "IT_GrelkaMistCore",
                        ReadTitle = Tr.T("Weathered Rune Stone"),
                        ReadText =
                            "A standing stone of Dvergr runes, cracked along one edge where the tunnel came down. A faint cyan light sits in a hollow near its base.\n\n" +
                            "We do not dig for gold. Gold does not dig back.\n" +
                            "We dig for what is already shaped: the vein remembers the blow before the pick lands.\n" +
                            "A debt owed to stone is paid in stone. A debt owed to a Dvergr is paid in full, or not at all.\n\n" +
                            "If you who read this are not one of us: take only what the stone gives up on its own, and leave the rest standing. We will know if you did not.",
                        Radius = 30f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring the core back to Grelka"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("IT_GrelkaMistCore", 1) }
                    }
                }
            });

            // Gated by grelka_01. No item is given on accept; the extractors come from the first
            // AskDwarf. Requirements hold one display line. Rewards: 260 coins.
            all.Add(new QuestDef
            {
                Id = "grelka_02_sap_collectors",
                TraderId = "grelka",
                Title = Tr.T("A Favor in Sap"),
                PreReqId = "grelka_01_lost_runes",

                Description =
                Tr.T("The runes bought you some goodwill. Now spend it.\n\n" +
                "The Dvergr at the excavation camp are holding a barrel of sap for me, and they will not just hand it over. Go and ask. They will give you three extractors and a simple enough task: find three different Yggdrasil roots and set up an extractor on each. Mist and sap gather there whether anyone is watching or not.\n\n" +
                "Come back to the camp once they are placed, and the barrel is yours to carry."),

                ProgressText =
            Tr.T("Three different Yggdrasil roots, one extractor on each. The Dvergr of the excavation camp are waiting."),

                CompleteText =
            Tr.T("A barrel of sap, and not a drop spilled. The Dvergr keep their word when they are paid in work.\n\n" +
            "This is what I needed. Thank you."),

                Requirements =
            {
                Tr.T("Three different Yggdrasil roots to set extractors on")
            },

                Rewards =
            {
                new RewardDef("Coins", 260)
            },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // Two AskDwarf steps at SiteKey site with Creature Dverger bracket the
                        // placing step. The first gives IT_GrelkaSapCollector with GiveCount 3.
                        // PlaceAtRoots, with Count 3, NeedItem IT_GrelkaSapCollector and Radius
                        // 160, places them around the same SiteKey, so GiveCount and Count should
                        // stay equal. A ReachNear back at the camp follows. The second AskDwarf
                        // gives ImmersiveTrader_grelka_sap, which the TurnIn needs once.
                        Text = Tr.T("Search for the dwarven excavation camp"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 50f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Find the excavation camp"),
                        Kind = ObjectiveKind.ReachNear,
                        Radius = 50f,
                        Observe = 30f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Ask the Dvergr about Grelka's sap"),
                        Kind = ObjectiveKind.AskDwarf,
                        Radius = 45f,
                        SiteKey = "site",
                        Creature = "Dverger",
                        Prompt = Tr.T("Ask about Grelka's sap"),
                        GiveItem = "IT_GrelkaSapCollector",
                        GiveCount = 3,
                        Dialogue = Tr.T(
                            "Sap? For the axe-woman? Hmph. Everything has a price.\n\n" +
                            "Take these three extractors. Find three different roots of the great tree and set one on each. Come back when they are placed, not before.")
                    },
                    
                    // must be a different root every time.
                    new ObjectiveDef
                    {
                        Text = Tr.T("Find 3 different Yggdrasil roots and set up an extractor on each"),
                        Kind = ObjectiveKind.PlaceAtRoots,
                        Count = 3,
                        NeedItem = "IT_GrelkaSapCollector",
                        SiteKey = "site",
                        Radius = 160f,
                        Prompt = Tr.T("Set up the extractor")
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Return to the excavation camp"),
                        Kind = ObjectiveKind.ReachNear,
                        Radius = 50f,
                        Observe = 30f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Collect the sap barrel from the Dvergr"),
                        Kind = ObjectiveKind.AskDwarf,
                        Radius = 45f,
                        SiteKey = "site",
                        Creature = "Dverger",
                        Prompt = Tr.T("Collect the barrel"),
                        GiveItem = "ImmersiveTrader_grelka_sap",
                        Dialogue = Tr.T(
                            "Already placed? Fast, for one with so few legs.\n\n" +
                            "One barrel of sap, as promised. Tell the axe-woman the excavation camp remembers a debt paid.")
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring the sap barrel to Grelka"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("ImmersiveTrader_grelka_sap", 1) }
                    }
                }
            });

            // Gated by grelka_02. Nothing is given on accept; the marble comes from the last
            // AskDwarf. Requirements hold one display line. Rewards: 320 coins.
            all.Add(new QuestDef
            {
                Id = "grelka_03_marble_caravan",
                TraderId = "grelka",
                Title = Tr.T("The Missing Caravan"),
                PreReqId = "grelka_02_sap_collectors",

                Description =
                Tr.T("I am still waiting on a shipment. Black marble, enough to finish the tower wall, and it should have been here days ago.\n\n" +
                "There are three guard towers along the road the caravan should have taken. Ask at each. The Dvergr there miss very little, and if something happened on that road, one of them will know."),

                ProgressText =
            Tr.T("Three guard towers along the road. Ask at each until one of them knows something."),

                CompleteText =
            Tr.T("Black marble. Finally.\n\n" +
            "I will not ask what found that caravan first. I will only say: good work, and keep the road in mind next time you need coin."),

                Requirements =
            {
                Tr.T("A way to fight off Seekers and a Gjall")
            },

                Rewards =
            {
                new RewardDef("Coins", 320)
            },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // Three tower visits at SiteKey t1, t2 and t3, each a ReachNear with
                        // Radius 45 and Observe 30 followed by an AskDwarf at the same SiteKey.
                        // The second names Creature DvergerMage, while the first and third name
                        // Dverger. These three AskDwarf steps give nothing and carry only
                        // Dialogue. At SiteKey cv, three ambush AskDwarf steps each set Ambush, a
                        // Group (cvwave1 to cvwave3), Spawns and a Shout. Each is followed by a
                        // KillGroup with the same Group and no Spawns.
                        Text = Tr.T("Go to the first guard tower"),
                        Kind = ObjectiveKind.ReachNear,
                        SiteKey = "t1",
                        Radius = 45f,
                        Observe = 30f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Ask the Dvergr about Grelka's delivery"),
                        Kind = ObjectiveKind.AskDwarf,
                        Radius = 45f,
                        SiteKey = "t1",
                        Creature = "Dverger",
                        Prompt = Tr.T("Ask about the delivery"),
                        Dialogue = Tr.T("A delivery? Nothing has passed this tower. Try the others along the road.")
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Go to the second guard tower"),
                        Kind = ObjectiveKind.ReachNear,
                        SiteKey = "t2",
                        Radius = 45f,
                        Observe = 30f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Ask the Dvergr about Grelka's delivery"),
                        Kind = ObjectiveKind.AskDwarf,
                        Radius = 45f,
                        SiteKey = "t2",
                        Creature = "DvergerMage",
                        Prompt = Tr.T("Ask about the delivery"),
                        Dialogue = Tr.T("Nothing here either. Keep going. If anyone saw it, it will be the third tower.")
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Go to the third guard tower"),
                        Kind = ObjectiveKind.ReachNear,
                        SiteKey = "t3",
                        Radius = 45f,
                        Observe = 30f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Ask the Dvergr about Grelka's delivery"),
                        Kind = ObjectiveKind.AskDwarf,
                        Radius = 45f,
                        SiteKey = "t3",
                        Creature = "Dverger",
                        Prompt = Tr.T("Ask about the delivery"),
                        Dialogue = Tr.T("The caravan? Attacked, not far from here. Our own went out to guard what was left of it. Go. Before the Seekers finish what they started.")
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Search for the attacked caravan"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 70f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Find the caravan"),
                        Kind = ObjectiveKind.RevealCaravan,
                        SiteKey = "cv",
                        Radius = 70f,
                        Observe = 35f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Speak to the Dvergr at the caravan"),
                        Kind = ObjectiveKind.AskDwarf,
                        Radius = 45f,
                        SiteKey = "cv",
                        Creature = "Dverger",
                        Prompt = Tr.T("Speak to the Dvergr"),
                        Ambush = true,
                        Group = "cvwave1",
                        SpawnMin = 30f,
                        SpawnMax = 45f,
                        Dialogue = Tr.T("You found us. The Seekers hit the road two nights ago... wait. Something is wrong. The mist, the torches... we have walked into a trap!"),
                        Shout = Tr.T("To arms! We are under attack!"),

                        Spawns =
                        {
                            new SpawnDef("Seeker", 3, 1),
                            new SpawnDef("SeekerBrute", 2, 1)
                        }
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Defend the Dvergr: first wave"),
                        Kind = ObjectiveKind.KillGroup,
                        SiteKey = "cv",
                        Radius = 70f,
                        Group = "cvwave1",
                        SpawnMin = 30f,
                        SpawnMax = 45f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Speak to the Dvergr again"),
                        Kind = ObjectiveKind.AskDwarf,
                        Radius = 45f,
                        SiteKey = "cv",
                        Creature = "Dverger",
                        Prompt = Tr.T("Speak to the Dvergr"),
                        Ambush = true,
                        Group = "cvwave2",
                        SpawnMin = 30f,
                        SpawnMax = 45f,
                        Dialogue = Tr.T("Thank you for the help... wait, wait... you hear that again?"),
                        Shout = Tr.T("They are back! Hold the wagon!"),
                        Spawns =
                        {
                            new SpawnDef("Seeker", 2, 2),
                            new SpawnDef("SeekerBrute", 2, 2),
                            new SpawnDef("Gjall", 1, 1)
                        }
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Defend the Dvergr: second wave"),
                        Kind = ObjectiveKind.KillGroup,
                        SiteKey = "cv",
                        Radius = 70f,
                        Group = "cvwave2",
                        SpawnMin = 30f,
                        SpawnMax = 45f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Speak to the Dvergr once more"),
                        Kind = ObjectiveKind.AskDwarf,
                        Radius = 45f,
                        SiteKey = "cv",
                        Creature = "Dverger",
                        Prompt = Tr.T("Speak to the Dvergr"),
                        Ambush = true,
                        Group = "cvwave3",
                        SpawnMin = 30f,
                        SpawnMax = 45f,
                        Dialogue = Tr.T("That is the last of them, surely. Thank you... wait. Wait. You hear that again?"),
                        Shout = Tr.T("No... no, not again! They are everywhere! Gods, they are everywhere!"),
                        Spawns =
                        {
                            new SpawnDef("Seeker", 2, 3),
                            new SpawnDef("SeekerBrute", 2, 2),
                            new SpawnDef("Gjall", 1, 1)
                        }
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Defend the Dvergr: third wave"),
                        Kind = ObjectiveKind.KillGroup,
                        SiteKey = "cv",
                        Radius = 70f,
                        Group = "cvwave3",
                        SpawnMin = 30f,
                        SpawnMax = 45f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Collect the shipment from the Dvergr"),
                        Kind = ObjectiveKind.AskDwarf,
                        Radius = 45f,
                        SiteKey = "cv",
                        Creature = "Dverger",
                        Prompt = Tr.T("Collect the shipment"),
                        GiveItem = "ImmersiveTrader_grelka_marble",
                        Dialogue = Tr.T("You came. Our thanks — the road would have taken the rest of the shipment too.\n\nTake it. It is Grelka's by right, and now by a wider margin than she paid for.")
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring the shipment to Grelka"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("ImmersiveTrader_grelka_marble", 1) }
                    }
                }
            });

            // Gated by grelka_03. The letter comes from the Inspect, and the TurnIn needs one
            // IT_GrelkaGrandfatherLetter. Requirements hold one display line. Rewards: 280 coins.
            all.Add(new QuestDef
            {
                Id = "grelka_04_grandfathers_outpost",
                TraderId = "grelka",
                Title = Tr.T("A Weekly Letter"),
                PreReqId = "grelka_03_marble_caravan",

                Description =
                Tr.T("Sit a moment. I want to tell you something, not ask for something — for once.\n\n" +
                "My grandfather fought the things that come out of the mist, back when half of what's now ruin was still standing. Every week, without fail, a letter came for me, and with it a little packet of sweets he made himself — out of Seeker slime, if you can believe it. Tasted better than it sounds.\n\n" +
                "He had a post out past the towers. I never went. I was too small, and then too busy, and then it was too late.\n\n" +
                "Go and find it. See what is left of it."),

                ProgressText =
            Tr.T("His post stood near the old guard towers. Whatever is left of it, I want to know."),

                CompleteText =
            Tr.T("He wrote every week. Even then. Even with that many legs between him and home.\n\n" +
            "Thank you for this. I did not know I needed it until I had it."),

                Requirements =
            {
                Tr.T("A way through Mistlands ruins")
            },

                Rewards =
            {
                new RewardDef("Coins", 280)
            },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // A Marker with Radius 50, then a ReachNear with Radius 50 and Observe 30.
                        // Then an Inspect with Look note, GiveItem IT_GrelkaGrandfatherLetter,
                        // ReadTitle, ReadText and Radius 30. Unlike grelka_01's Inspect, it sets
                        // no InDungeon. The TurnIn needs that one letter.
                        Text = Tr.T("Search for the ruined outpost where Grelka's grandfather once stood watch"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 50f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Find the ruined outpost"),
                        Kind = ObjectiveKind.ReachNear,
                        Radius = 50f,
                        Observe = 30f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Search the ruin for his letter"),
                        Kind = ObjectiveKind.Inspect,
                        Look = "note",
                        Prompt = Tr.T("Take the letter"),
                        GiveItem = "IT_GrelkaGrandfatherLetter",
                        ReadTitle = Tr.T("A Weekly Letter"),
                        ReadText =
                            "Weekly word for Grelka, same as always.\n\n" +
                            "The things that come out of the mist are more numerous than they were, child, but your old grandfather still holds the line here. Do not trouble yourself over me.\n\n" +
                            "Remember our trips out on the boat, and the sweets I used to slip you when your grandmother wasn't looking. A man likes to think some things outlast him.\n\n" +
                            "Kiss the whole family for me. I hope to write again soon, and that it is not long before we see each other.",
                        Radius = 30f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring the letter to Grelka"),
                        Kind = ObjectiveKind.TurnIn,
                        Needs = { new RewardDef("IT_GrelkaGrandfatherLetter", 1) }
                    }
                }
            });

            // Gated by grelka_04. GiveOnAccept hands over one IT_GrelkaFirebug. Requirements hold
            // one display line. Rewards: 300 coins.
            all.Add(new QuestDef
            {
                Id = "grelka_05_lighting_the_dark",
                TraderId = "grelka",
                Title = Tr.T("Lighting the Dark"),
                PreReqId = "grelka_04_grandfathers_outpost",

                Description =
                Tr.T("That letter stays with me. Do one more thing, and I will owe you for it properly.\n\n" +
                "The old watch-towers my grandfather's generation kept are dark now, every one of them, picked clean by Seekers. I have a firebug, bought off an Ashlands trader for exactly this: it does not burn out, and it does not care what it is asked to light.\n\n" +
                "Find three of the old ruined towers. Light a signal fire on top of each. I do not know what it proves. I want it done anyway."),

                ProgressText =
                Tr.T("Three ruined towers, three signal fires, one firebug. It will not run out."),

                CompleteText =
                Tr.T("Three fires in the dark. From here you can almost see all three, if you squint and want to badly enough.\n\n" +
                "Keep the firebug. You will need it once more before we are through."),

                Requirements =
            {
                Tr.T("A way into a ruined tower")
            },

                GiveOnAccept =
            {
                new RewardDef("IT_GrelkaFirebug", 1)
            },

                Rewards =
            {
                new RewardDef("Coins", 300)
            },
                Objectives =
                {
                    new ObjectiveDef
                    {
                        // A Marker with Radius 60, then a LightBeacons with Count 3, Radius 90 and
                        // a Prompt; LightBeacons is used only here. No step in this quest names
                        // IT_GrelkaFirebug as a NeedItem or Need. grelka_06 hands the firebug out
                        // again through GiveOnAccept, and its Deliver to skjold_cinderborn does
                        // need it.
                        Text = Tr.T("Search for the nearest ruined watch-towers"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 60f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Light a signal fire in each of three ruined towers"),
                        Kind = ObjectiveKind.LightBeacons,
                        Count = 3,
                        Prompt = Tr.T("Light the signal fire"),
                        Radius = 90f
                    }
                }
            });

            // Gated by grelka_05. GiveOnAccept hands over one IT_GrelkaFirebug and one
            // ImmersiveTrader_grelka_eitr, the two Needs of the Deliver. Requirements hold one
            // display line. Rewards: 350 coins.
            all.Add(new QuestDef
            {
                Id = "grelka_06_a_letter_south",
                TraderId = "grelka",
                Title = Tr.T("A Letter South"),
                PreReqId = "grelka_05_lighting_the_dark",

                Description =
                Tr.T("One more trip for the firebug, then it is yours to keep.\n\n" +
                "Take it to Skjold Cinderborn in the Ashlands, along with a crate of refined Eitr — he will know what both are worth. Tell him this, exactly: the Mistlands hold steady for now, but we are still hunting the Queen, and if he can spare himself from the Ashlands, his weight on that fight would tip it our way."),

                ProgressText =
                Tr.T("Skjold Cinderborn, in the Ashlands. The firebug, the Eitr, and the message about the Queen."),

                CompleteText =
                Tr.T("Delivered, and the message with it. If he comes, he comes. If he does not, we hunt her anyway.\n\n" +
                "Either way, you have done more for Mistlands than most who were born here."),

                Requirements =
            {
                Tr.T("A way to the Ashlands")
            },

                GiveOnAccept =
            {
                new RewardDef("IT_GrelkaFirebug", 1),
                new RewardDef("ImmersiveTrader_grelka_eitr", 1)
            },

                Rewards =
            {
                new RewardDef("Coins", 350)
            },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // GoToTrader skjold_cinderborn, then a Deliver at the same trader needing
                        // IT_GrelkaFirebug and ImmersiveTrader_grelka_eitr, both from
                        // GiveOnAccept, then a TurnIn to grelka with no Needs. skjold_cinderborn
                        // is not the TraderId of any quest in this list.
                        Text = Tr.T("Take the firebug and the Eitr crate to Skjold Cinderborn"),
                        Kind = ObjectiveKind.GoToTrader,
                        TargetTrader = "skjold_cinderborn",
                        Radius = 25f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Give Skjold the firebug and the crate"),
                        Kind = ObjectiveKind.Deliver,
                        TargetTrader = "skjold_cinderborn",
                        Needs =
                        {
                            new RewardDef("IT_GrelkaFirebug", 1),
                            new RewardDef("ImmersiveTrader_grelka_eitr", 1)
                        },
                        Dialogue = Tr.T(
                            "A firebug that doesn't burn out, and good Eitr besides. Grelka pays her debts, I'll say that for her.\n\n" +
                            "Still hunting their Queen, is she? Tell her I heard. Tell her I'm thinking about it.")
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Report back to Grelka"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // Opens the bjarki_goldtooth chain with no PreReqId. The steps after the one-line
            // Marker are a ReachNear with Radius 60 and Observe 40, an Inspect with Look
            // cultivator, GiveItem IT_BjarkiCultivator and Radius 40, and a TurnIn needing that
            // cultivator. Rewards: 300 coins.
            all.Add(new QuestDef
            {
                Id = "bjarki_01_old_cultivator",
                TraderId = "bjarki_goldtooth",
                Title = Tr.T("The Old Cultivator"),
                Description =
                    Tr.T("So. Where do you come from? The Meadows? The forest? It does not matter. Tell me, are you a farmer too? No? A pity. You have the hands for it.\n\n" +
                    "I had a plantation once. Rows of tulips to the horizon and the best tilled soil in the Meadows. Then the mosquitoes came. They tormented the whole of the Meadows, every farm, every child, every cow. Families gave up farming. I gave up the Meadows.\n\n" +
                    "I miss them, you know. A little. The green, the quiet, the smell of wet earth in the morning. I have been thinking about my old village. There is a cultivator there that has been in my family for generations: my father's, his father's, his grandfather's. Every furrow of my life was ploughed with that thing.\n\n" +
                    "Go to my old village in the Meadows and bring it to me. It should still be where I left it. Unless the mosquitoes took it. They take everything."),

                ProgressText = Tr.T("My old village, in the Meadows. The cultivator is old and heavy with memories, and it has been in the family for generations. Do not scratch it."),
                CompleteText = Tr.T("There it is. The wood has gone grey, but look at the teeth. Generations of Goldtooths ploughed with this. And now it stands on the plains, where the soil is warmer and the mosquitoes are bigger. Fitting.\n\n" +
                       "Thank you. I will not say what it means to me. I will only say that I will plant something."),

                Requirements =
                {
                    Tr.T("A long way to the Meadows")
                },

                Rewards =
                {
                    new RewardDef("Coins", 300)
                },

                Objectives =
                {
                    new ObjectiveDef { Text = Tr.T("Find Bjarki's old village in the Meadows"), Kind = ObjectiveKind.Marker, Radius = 60f },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Reach the old village"),
                        Kind = ObjectiveKind.ReachNear,
                        Radius = 60f,
                        Observe = 40f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Find Bjarki's old cultivator"),
                        Kind = ObjectiveKind.Inspect,
                        Look = "cultivator",
                        Prompt = Tr.T("Take the cultivator"),
                        GiveItem = "IT_BjarkiCultivator",
                        Radius = 40f
                    },

                    new ObjectiveDef { Text = Tr.T("Bring the cultivator to Bjarki"), Kind = ObjectiveKind.TurnIn, Needs = { new RewardDef("IT_BjarkiCultivator", 1) } }
                }
            });

            // bjarki_02: fifteen stings.
            all.Add(new QuestDef
            {
                Id = "bjarki_02_fifteen_stings",
                TraderId = "bjarki_goldtooth",
                Title = Tr.T("Fifteen Stings"),
                PreReqId = "bjarki_01_old_cultivator",

                Description =
                    Tr.T("If it were not for the mosquitoes, I would still be sitting under my own apple tree with a mug of something warm and a peaceful life. A quiet life. Roots in the ground, a fence, a dog.\n\n" +
                    "Instead I am here, killing them one by one like a lunatic with a club. And there are more. There are always more.\n\n" +
                    "Fifteen. Kill fifteen of them for me. It will not change anything. It will feel wonderful."),

                ProgressText = Tr.T("Fifteen mosquitoes, anywhere on the plains. Wait for them to dive. They always dive."),

                CompleteText = Tr.T("Fifteen! Fifteen fewer mouths at my flowers. It will not change anything, I know. But look at my face. Look at how happy I am."),

                Requirements =
                {
                    Tr.T("A way to kill 15 mosquitoes")
                },

                Rewards =
                {
                    new RewardDef("Coins", 50),
                    new RewardDef("IT_SunflowerSeeds", 5),
                    new RewardDef("Upgrader4Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // A KillCount with Creature Deathsquito and Count 15, with no Biome set,
                        // followed by a TurnIn with no Needs. tyrron_02's KillCount sets Biome
                        // Mistlands, and tyrron_05's sets none. The quest is gated by bjarki_01.
                        // Rewards: 50 coins, five IT_SunflowerSeeds and one Upgrader4Weapon.
                        Text = Tr.T("Kill 15 mosquitoes"),
                        Kind = ObjectiveKind.KillCount,
                        Creature = "Deathsquito",
                        Count = 15
                    },
                    new ObjectiveDef { Text = Tr.T("Tell Bjarki it is done"), Kind = ObjectiveKind.TurnIn }
                }
            });

            // Gated by bjarki_02. Nothing is given on accept; the barrels come from the Collect
            // step. Requirements hold two display lines. Rewards: 100 coins, one IT_MosquitoNet
            // and one Upgrader4Armor.
            all.Add(new QuestDef
            {
                Id = "bjarki_03_kelp_barrels",
                TraderId = "bjarki_goldtooth",
                Title = Tr.T("Barrels Full of Kelp"),
                PreReqId = "bjarki_02_fifteen_stings",

                Description = Tr.T("Traps. I need more traps, and traps need bait, and the only bait a mosquito cannot resist is deep-sea kelp that stinks of the sea. I know where it is, more or less. The old fisherman, the one who left his hut to the crabs, hid barrels of it on the water not far from here. Sealed barrels, floating. Three of them.\n\n" +
                       "Take a ship. Bring me all three. And do not linger. The sea does not like being robbed, even for a good cause."),

                ProgressText = Tr.T("Three barrels of kelp, on the water, not far from here. A ship, a steady hand and no lingering."),

                CompleteText = Tr.T("Three barrels... and what is this on the staves? Scales? What lives out there? A serpent. A sea dragon. A... a worm with WINGS?\n\n" +
                               "I am a farmer. I wanted mosquito traps. Now I know what is in the sea. I will not sleep tonight."),

                Requirements =
                {
                    Tr.T("A ship"),
                    Tr.T("A way to fight sea monsters: they rise when a barrel is lifted")
                },

                Rewards =
                {
                    new RewardDef("Coins", 100),
                    new RewardDef("IT_MosquitoNet", 1),
                    new RewardDef("Upgrader4Armor", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // The same three-step shape as grimvald_q2: a Marker and a Collect with
                        // Radius 122, then a TurnIn using Item and Count. The Collect and TurnIn
                        // both name IT_BjarkiBarrel with Count 3, so the count has to change in
                        // both. The item id differs from grimvald_q2's IT_KelpBarrel, so the two
                        // quests name different items.
                        Text = Tr.T("Sail to the place of the barrels"),
                        Kind = ObjectiveKind.Marker,
                        Radius = 122f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Find the barrels:"),
                        Kind = ObjectiveKind.Collect,
                        Item = "IT_BjarkiBarrel",
                        Count = 3,
                        Radius = 122f
                    },
                    new ObjectiveDef
                    {
                        Text = Tr.T("Return to Bjarki with the barrels"),
                        Kind = ObjectiveKind.TurnIn,
                        Item = "IT_BjarkiBarrel",
                        Count = 3
                    }
                }
            });

            // Gated by bjarki_03. The player supplies the totems. Requirements hold one display
            // line. Rewards: 175 coins, one IT_LiveFlytrap and one Upgrader4Weapon.
            all.Add(new QuestDef
            {
                Id = "bjarki_04_word_with_the_abomination",
                TraderId = "bjarki_goldtooth",
                Title = Tr.T("A Word with the Abomination"),
                PreReqId = "bjarki_03_kelp_barrels",

                Description =
                    Tr.T("I have a plan, and it is brilliant. Do you know who really hates mosquitoes? The one on the hill with the ugly crown, who sits among his stones and never gets visitors. Yagluth. A creature that burns forests surely hates anything that bites.\n\n" +
                    "I am convinced we could come to an understanding. A crusade. The abomination and I, side by side, against the swarm.\n\n" +
                    "To call him I need two Fuling totems. The little dolls the goblins carry, you know the ones. Bring me two. I will do the talking. I am very good at talking."),

                ProgressText = Tr.T("Two Fuling totems. The ugly dolls the goblins carry. I will do the rest. No, do not ask what the rest is."),
                CompleteText = Tr.T("Two totems! Lovely. Ugly. Perfect. I already know what I will say to him. I will open with the weather."), 

                Requirements =
                {
                    Tr.T("A way to take two totems from the Fulings")
                },

                Rewards =
                {
                    new RewardDef("Coins", 175),
                    new RewardDef("IT_LiveFlytrap", 1),
                    new RewardDef("Upgrader4Weapon", 1)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // The Gather and TurnIn both need 2 GoblinTotem, the two Fuling totems of
                        // Description and ProgressText.
                        Text = Tr.T("Gather two Fuling totems"),
                        Kind = ObjectiveKind.Gather,
                        Needs =
                        {
                            new RewardDef("GoblinTotem", 2)
                        }
                    },
                    
                    new ObjectiveDef { Text = Tr.T("Give the totems to Bjarki"), Kind = ObjectiveKind.TurnIn, Needs = { new RewardDef("GoblinTotem", 2) } }
                }
            });

            // Gated by bjarki_04. Rewards: 250 coins, one IT_MosquitoNet and one Upgrader4Armor.
            // IT_MosquitoNet is also a reward of bjarki_03, so the chain lists it twice.
            all.Add(new QuestDef
            {
                Id = "bjarki_05_hut_for_the_crops",
                TraderId = "bjarki_goldtooth",
                Title = Tr.T("A Hut for the Crops"),
                PreReqId = "bjarki_04_word_with_the_abomination",

                Description =
                Tr.T("The Fulings keep finding the new crops. Last night they ate half of my sprouts and tried to carry off a barrel. I need a hut. A real one, a stout one, with a low door and a good lock, where they cannot reach in a hurry.\n\n" +
                "For a hut like that I need hide: fifty leather scraps, forty deer hide, twenty wolf pelt and ten lox pelt. Yes, it is a lot. A hut is a lot. And I will hang a bell on the door."),

                ProgressText =
                Tr.T("Fifty leather scraps, forty deer hide, twenty wolf pelt, ten lox pelt. All of it. The Fulings are quick."),

                CompleteText = Tr.T("All of it! The hut will be warm and dark and smell of lox. The sprouts will love it. The Fulings will take longer. A little longer. That is all I ask."),

                Rewards =
            {
                new RewardDef("Coins", 250),
                new RewardDef("IT_MosquitoNet", 1),
                new RewardDef("Upgrader4Armor", 1)
            },

                Objectives =
{
                new ObjectiveDef
                {
                    // The Gather and TurnIn both need 50 LeatherScraps, 40 DeerHide, 20 WolfPelt
                    // and 10 LoxPelt, 120 items in all. These are the counts in Description and
                    // ProgressText.
                    Text = Tr.T("Gather the hide for the hut"),
                    Kind = ObjectiveKind.Gather,
                    Needs =
                    {
                        new RewardDef("LeatherScraps", 50),
                        new RewardDef("DeerHide", 40),
                        new RewardDef("WolfPelt", 20),
                        new RewardDef("LoxPelt", 10)
                    }
                },

                new ObjectiveDef
                {
                    Text = Tr.T("Bring the hide to Bjarki"),
                    Kind = ObjectiveKind.TurnIn,
                    Needs =
                    {
                        new RewardDef("LeatherScraps", 50),
                        new RewardDef("DeerHide", 40),
                        new RewardDef("WolfPelt", 20),
                        new RewardDef("LoxPelt", 10)
                    }
                }
            }
            });

            // Gated by bjarki_05 and by MinReputation 4 with LockedText. Nothing is given on
            // accept; the letter comes from the Deliver at cmok. Requirements hold one display
            // line. Rewards: 350 coins and one Upgrader4Armor.
            all.Add(new QuestDef
            {
                Id = "bjarki_06_ask_the_legend",
                TraderId = "bjarki_goldtooth",
                Title = Tr.T("Ask the Legend"),
                MinReputation = 4,
                LockedText = Tr.T("There is one more favour, the last, and a big one. It needs someone who has carried all of my troubles, and you have not carried them all yet. Come back when I trust you more."),
                PreReqId = "bjarki_05_hut_for_the_crops",

                Description =
                Tr.T("The last favour. I promise.\n\n" +
                "There is a man in the Mistlands. Tyrron. A legend of the PvE, they say, and they are right. He knows every dungeon, every mechanic, every attack before it begins. He is the Achilles of Valheim, only with the heel covered.\n\n" +
                "If anyone can tell me how to beat a swarm, it is him. Go to him. Ask for a strategy against the mosquitoes. Bring me whatever he says.\n\n" +
                "And be polite. He has killed everything else."),

                ProgressText =
                Tr.T("Tyrron, in the Mistlands. Ask him for a strategy against the mosquitoes and bring it to me. Be polite."),

                CompleteText =
                Tr.T("...Is that it? 'Do not stand in a straight line'? 'Bring a shield'? 'Kill the queen first'? I have been doing it wrong for years!\n\n" +
                "A legend, indeed. Take this. You have earned everything I have left."),

                Requirements =
            {
                Tr.T("A way to the Mistlands")
            },

                Rewards =
            {
                new RewardDef("Coins", 350),
                new RewardDef("Upgrader4Armor", 1)
            },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // GoToTrader cmok, the id the tyrron_ quests use as TraderId. The Deliver
                        // at cmok has GiveItem IT_TyrronLetter and no Needs, and the TurnIn to
                        // bjarki_goldtooth needs that one letter.
                        Text = Tr.T("Go to Tyrron in the Mistlands"),
                        Kind = ObjectiveKind.GoToTrader,
                        TargetTrader = "cmok",
                        Radius = 25f
                    },

                    // Tyrron's own voice: mocking, busy, impressed by nothing the player did, minimal words.
                    new ObjectiveDef
                    {
                        Text = Tr.T("Ask Tyrron for a strategy against the mosquitoes"),
                        Kind = ObjectiveKind.Deliver,
                        TargetTrader = "cmok",
                        GiveItem = "IT_TyrronLetter",
                        Dialogue = Tr.T(
                            "Mosquitoes? Hahaha. Wait. You are serious.\n\n" +
                            "I have killed things that eat mountains. Mosquitoes are not a challenge, they are weather. No problem at all. I will write it down for your farmer. It will take me ten seconds, and I want the ten seconds back.\n\n" +
                            "Here. It is all in the letter. Give it to him, and do not write to me again.")
                    },
                    new ObjectiveDef { Text = Tr.T("Bring Tyrron's letter to Bjarki"), Kind = ObjectiveKind.TurnIn, Needs = { new RewardDef("IT_TyrronLetter", 1) } }
                }
            });

            // Opens the cmok chain with no PreReqId. No item is given or required. Requirements
            // hold two display lines. Rewards: 300 coins.
            all.Add(new QuestDef
            {
                Id = "tyrron_01_boosted",
                TraderId = "cmok",
                Title = Tr.T("Boosted, Are We?"),

                Description =
                Tr.T("Hm. Another one. I'm not even sure I should be talking to trash like you.\n\n" +
                "Don't get me wrong, I respect that you made it this far. The Mistlands are no tourist trip. But let's be honest: you were carried. Some friends dragged you through the swamp, somebody else tanked the mountain for you, and you stood at the back pressing buttons. I've seen a thousand like you. You don't represent any level at all.\n\n" +
                "So prove me wrong. Ten Seekers. And not from a safe distance: no bow, no crossbow, no staff, no magic tricks. Steel only. On top of that I want five perfect blocks against Seeker attacks. Shield up at the last moment, the way the game is meant to be played. Anyone can kill a bug. Not everyone can read one.\n\n" +
                "Go. I'll be here. Not holding my breath."),

                ProgressText =
                Tr.T("Ten Seekers, steel only, and five perfect blocks against their attacks. No bow, no magic. If you shoot them from a rock, it doesn't count, and I'll know."),

                CompleteText =
                Tr.T("Ten kills, five clean parries. Hm.\n\n" +
                "Fine. That wasn't completely embarrassing. Don't let it go to your head, it was the tutorial."),

                Requirements =
            {
                Tr.T("A melee weapon and something to block with"),
                Tr.T("Kills with a bow, crossbow or magic do not count")
            },

                Rewards =
                {
                    new RewardDef("Coins", 300)
                },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // A KillTally with NoSkills, an array of four skill names assigned
                        // directly rather than built by a collection initializer. It has two
                        // Tallies, both naming Seeker, with counts 10 and 5, a label and a final
                        // bool: false on the kill tally and true on the block tally. The counts
                        // match ProgressText's ten Seekers and five blocks. No Biome, InDungeon or
                        // Radius is set. tyrron_04's KillTally has two Tallies with false on both.
                        Text = Tr.T("Prove yourself against the Seekers"),
                        Kind = ObjectiveKind.KillTally,
                        NoSkills = new[] { "Bows", "Crossbows", "ElementalMagic", "BloodMagic" },
                        Tallies =
                        {
                            new TallyDef("Seeker", 10, Tr.T("Seekers killed without bow or magic"), false),
                            new TallyDef("Seeker", 5, Tr.T("Perfect blocks against Seeker attacks"), true)
                        }
                    },
                    new ObjectiveDef { Text = Tr.T("Show Tyrron you are not a carry"), Kind = ObjectiveKind.TurnIn }
                }
            });

            // Gated by tyrron_01. The player supplies the meat. Rewards: 50 coins, five
            // IT_FoxgloveFlowers and one Upgrader5Weapon.
            all.Add(new QuestDef
            {
                Id = "tyrron_02_quick_as_a_hare",
                TraderId = "cmok",
                Title = Tr.T("Quick as a Hare"),
                PreReqId = "tyrron_01_boosted",

                Description =
                Tr.T("Okay. Maybe there's something in you after all. Long way to go, though. A very long way.\n\n" +
                "Fighting isn't everything. Any brute can swing a sword. A real player has the extra sense: positioning, timing, knowing where the thing will be before it knows it itself. Awareness.\n\n" +
                "So here's the drill. Hunt ten hares in the Mistlands. They're fast, they're jumpy and they don't stand still to be killed. Bring me their meat as proof. If you can be as quick as a hare, you might keep up with me on a run. Might."),

                ProgressText =
                Tr.T("Ten hares in the Mistlands, and their meat in my hands. They zig, you zag. It's not that hard."),

                CompleteText =
                Tr.T("Ten hares. Not bad for someone who moves like a cart.\n\n" +
                "I'll grill these. You can watch."),

                Rewards =
            {
                new RewardDef("Coins", 50),
                new RewardDef("IT_FoxgloveFlowers", 5),
                new RewardDef("Upgrader5Weapon", 1)
            },

                Objectives =
            {
                new ObjectiveDef
                {
                    // A KillCount with Creature Hare, Count 10 and Biome Mistlands, then a Gather
                    // and a TurnIn each needing 10 HareMeat. The kill count and the meat count are
                    // both 10, matching Description and ProgressText.
                    Text = Tr.T("Hunt hares in the Mistlands"),
                    Kind = ObjectiveKind.KillCount,
                    Creature = "Hare",
                    Count = 10,
                    Biome = "Mistlands"
                },

                new ObjectiveDef
                {
                    Text = Tr.T("Collect the hare meat"),
                    Kind = ObjectiveKind.Gather,
                    Needs =
                    {
                        new RewardDef("HareMeat", 10)
                    }
                },

                new ObjectiveDef
                {
                    Text = Tr.T("Bring the hare meat to Tyrron"),
                    Kind = ObjectiveKind.TurnIn,
                    Needs =
                    {
                        new RewardDef("HareMeat", 10)
                    }
                }
            }
            });

            // Gated by tyrron_02. A Marker with Radius 50, then a Collect of IT_TyrronBanner with
            // Count 3, Radius 50, Look tyrronbanner and a Prompt. Unlike the Collects in
            // grimvald_q2 and bjarki_03, this one sets Look and Prompt. The TurnIn repeats Item
            // IT_TyrronBanner with Count 3. Rewards: 100 coins, one IT_OysterMycelium and one
            // Upgrader5Armor.
            all.Add(new QuestDef
            {
                Id = "tyrron_03_banners_on_the_rocks",
                TraderId = "cmok",
                Title = Tr.T("Banners on the Rocks"),
                PreReqId = "tyrron_02_quick_as_a_hare",

                Description =
                Tr.T("So you've got the basics and you can move. Congratulations, you've unlocked the next level.\n\n" +
                "Now show me some fighting spirit. While you were chasing hares around in the mist, I went out and planted three war banners on the tops of the rocks around here. The same banner Garvinia drags through the swamp, before you ask. I borrowed a few. He won't notice.\n\n" +
                "Climb up and bring all three back. Yes, climb. A banner on a rock top is a statement. Taking it down again is another one."),

                ProgressText =
                Tr.T("Three banners, three rock tops. Look up. If you're looking at the ground, you're doing it wrong."),

                CompleteText =
                Tr.T("All three, and not a scratch on you. Okay, I'll admit it: I didn't think you'd find the third one.\n\n" +
                "Give them here. Garvinia can have them back. Eventually."),

                Requirements =
            {
                Tr.T("Climbing: the banners stand on the tops of rocks")
            },

                Rewards =
            {
                new RewardDef("Coins", 100),
                new RewardDef("IT_OysterMycelium", 1),
                new RewardDef("Upgrader5Armor", 1)
            },
            
                Objectives =
                {
                    new ObjectiveDef { Text = Tr.T("Find the first of Tyrron's banners"), Kind = ObjectiveKind.Marker, Radius = 50f },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Take the war banners from the rock tops"),
                        Kind = ObjectiveKind.Collect,
                        Item = "IT_TyrronBanner",
                        Count = 3,
                        Radius = 50f,
                        Look = "tyrronbanner",
                        Prompt = Tr.T("Take the war banner")
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Bring the three banners to Tyrron"),
                        Kind = ObjectiveKind.TurnIn,
                        Item = "IT_TyrronBanner",
                        Count = 3
                    }
                }
            });

            // Gated by tyrron_03. Objectives: Marker, EnterDungeon, KillTally, TurnIn. The
            // KillTally sets InDungeon and TopUp, with tallies of 10 Seeker and 3 Tick. Both the
            // KillTally and the TurnIn set DeathBackTo 1 and a DeathText. Counting objectives from
            // zero, index 1 is the EnterDungeon step, "Go into the mine", the place both
            // DeathTexts send the player back to. Rewards: 175 coins, two IT_RosemaryRoot and one
            // Upgrader5Weapon.
            all.Add(new QuestDef
            {
                Id = "tyrron_04_combat_test",
                TraderId = "cmok",
                Title = Tr.T("The Combat Test"),
                PreReqId = "tyrron_03_banners_on_the_rocks",

                Description =
                Tr.T("Huh. That went smoother than I expected. Way smoother.\n\n" +
                "You know how many times I thought 'this one gets it'? And then, halfway through my content, they pull the whole room, die in the first corridor and spend the rest of the run asking for a revive. I've lost more good evenings to people like that than to any boss.\n\n" +
                "So no more guessing. Combat test. There's an infested mine I marked on your map. Go in, kill ten Seekers and three Ticks, and come back to me. Alive. That part is not optional. If you die in there, or on the way back, the test starts over. Real content doesn't give second tries either."),

                ProgressText =
                Tr.T("Ten Seekers and three Ticks inside the mine I marked. Then back here, breathing. Die, and the test starts again."),

                CompleteText =
                Tr.T("You're back. And alive. Ten Seekers, three Ticks, no wipe.\n\n" +
                "Okay. Okay. I've had worse people on my content. Much worse."),

                Requirements =
            {
                Tr.T("A way to fight through an Infested Mine"),
                Tr.T("Dying before you are back sends you into the mine again")
            },

                Rewards =
            {
                new RewardDef("Coins", 175),
                new RewardDef("IT_RosemaryRoot", 2),
                new RewardDef("Upgrader5Weapon", 1)
            },

                Objectives =
                {
                    new ObjectiveDef { Text = Tr.T("Find the Infested Mine Tyrron marked"), Kind = ObjectiveKind.Marker, Radius = 60f },
                    new ObjectiveDef { Text = Tr.T("Go into the mine"), Kind = ObjectiveKind.EnterDungeon, Radius = 60f },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Pass Tyrron's combat test in the mine"),
                        Kind = ObjectiveKind.KillTally,
                        InDungeon = true,
                        TopUp = true,
                        Tallies =
                        {
                            new TallyDef("Seeker", 10, Tr.T("Seekers killed in the mine"), false),
                            new TallyDef("Tick", 3, Tr.T("Ticks killed in the mine"), false)
                        },
                        Radius = 60f,
                        DeathBackTo = 1,
                        DeathText = Tr.T("You died. Tyrron's combat test starts over: go back into the mine.")
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Get back to Tyrron alive"),
                        Kind = ObjectiveKind.TurnIn,
                        DeathBackTo = 1,
                        DeathText = Tr.T("You died on the way back. Tyrron's combat test starts over: go back into the mine.")
                    }
                }
            });

            // Gated by tyrron_04. No item is given or required. Rewards: 250 coins, one
            // IT_PressCrank and one Upgrader5Armor.
            all.Add(new QuestDef
            {
                Id = "tyrron_05_things_that_fly",
                TraderId = "cmok",
                Title = Tr.T("Things That Fly"),
                PreReqId = "tyrron_04_combat_test",

                Description =
                Tr.T("People will make something of you yet. But there's one more thing I need to see: how you deal with things that fly.\n\n" +
                "Gjall. Big, ugly, spitting, and they come in from above while you're busy with something else. Half the players I know freeze the moment one shows up. The other half run. Neither is a strategy.\n\n" +
                "Kill three. Any way you like this time, bow included. I'm not a monster. Just don't come back and tell me one 'flew away'."),

                ProgressText =
                Tr.T("Three Gjall. Look up, keep moving, and don't stand in the acid."),

                CompleteText =
                Tr.T("Three Gjall down. You looked up. Most people never learn to look up.\n\n" +
                "You're getting close. Don't ruin it."),

                Rewards =
            {
                new RewardDef("Coins", 250),
                new RewardDef("IT_PressCrank", 1),
                new RewardDef("Upgrader5Armor", 1)
            },

                Objectives =
                {
                    new ObjectiveDef
                    {
                        // A KillCount with Creature Gjall and Count 3, with no Biome or NoSkills,
                        // followed by a TurnIn with no Needs. Gjall also appears as a spawn in
                        // grelka_03's ambush waves.
                        Text = Tr.T("Bring down three Gjall"),
                        Kind = ObjectiveKind.KillCount,
                        Creature = "Gjall",
                        Count = 3
                    },
                    new ObjectiveDef { Text = Tr.T("Tell Tyrron the sky is clear"), Kind = ObjectiveKind.TurnIn }
                }
            });

            // Gated by tyrron_05 and by MinReputation 4 with LockedText. Nothing is given on
            // accept; the package comes from the Deliver at midka. Requirements hold one display
            // line. Rewards: 350 coins and one Upgrader5Weapon.
            all.Add(new QuestDef
            {
                Id = "tyrron_06_supply_run",
                TraderId = "cmok",
                Title = Tr.T("Supply Run"),
                MinReputation = 4,
                LockedText = Tr.T("There's one more thing. But it's the kind of job I only give to people I'd take on my own content, and I'm not there with you yet. Grind a bit more."),
                PreReqId = "tyrron_05_things_that_fly",

                Description =
                Tr.T("Finally. You've proven your worth. I mean it. From now on you can come with me on content. Don't make me regret it.\n\n" +
                "First run is an easy one. Logistics. Zenek, the burnt one, a friend of mine, went to the Ashlands, got himself completely wrecked and now he can't get back. Stubborn idiot. He needs medical supplies before he turns into charcoal for good.\n\n" +
                "Midka has them. My friend, the healer in the Meadows. She'll pack them if you tell her it's for me. Go to her, take the package, come back and tell me you've got it, so I know it didn't get lost on the way. Then take it to Zenek in the Ashlands, put it in his hands, and come back and tell me how he is."),
                
                ProgressText = Tr.T("Midka's package, then me, then Zenek in the Ashlands, then me again. It's a fetch quest. You can do a fetch quest."),

                CompleteText = Tr.T("He's alive? Still smoking, but alive? Good. That idiot owes me a run.\n\n" +
                               "You did well. Welcome to the team. Bring a shield next time, we're pulling big."), 

                Requirements =
            {
                Tr.T("A long way: the Meadows and the Ashlands")
            },

                Rewards =
            {
                new RewardDef("Coins", 350),
                new RewardDef("Upgrader5Weapon", 1)
            },
                
                Objectives =
                {
                    new ObjectiveDef
                    {
                        // Seven steps across three traders. A GoToTrader and Deliver at midka give
                        // IT_ZenekSupplies. A GoToTrader and Deliver at cmok need the package, and
                        // a GoToTrader and Deliver at spalony_zenek need it again. The TurnIn to
                        // cmok has no Needs. The package is a Need at two Delivers, and only the
                        // first, at cmok, builds its RewardDef with a third argument, true.
                        // spalony_zenek appears nowhere else in this list.
                        Text = Tr.T("Go to Midka in the Meadows for the medical supplies"),
                        Kind = ObjectiveKind.GoToTrader,
                        TargetTrader = "midka",
                        Radius = 25f
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Ask Midka for the package for Zenek"),
                        Kind = ObjectiveKind.Deliver,
                        TargetTrader = "midka",
                        GiveItem = "IT_ZenekSupplies",
                        Dialogue = Tr.T(
                            "Tyrron sent you? Hah. He never comes himself. Too busy being a legend.\n\n" +
                            "Zenek, is it? The burnt one. Of course it's Zenek. That man treats fire like a friend and then acts surprised when it bites.\n\n" +
                            "Here. Bandages, burn salve, and something for the head, he'll need it. Tell Tyrron he owes me a jar of honey. And tell Zenek to stop standing in the lava.")
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Go back to Tyrron with the package"),
                        Kind = ObjectiveKind.GoToTrader,
                        TargetTrader = "cmok",
                        Radius = 25f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Tell Tyrron you have the package"),
                        Kind = ObjectiveKind.Deliver,
                        TargetTrader = "cmok",
                        Needs = { new RewardDef("IT_ZenekSupplies", 1, true) },
                        Dialogue = Tr.T(
                            "You've got it? Show me. ...Yes, that's Midka's knot. Nobody else ties it like that.\n\n" +
                            "Good. No detours, no side quests, no stopping to loot every chest on the way. Straight to Zenek in the Ashlands. He's sitting in his camp feeling sorry for himself. Go."
                        )
                    },

                    new ObjectiveDef
                    {
                        Text = Tr.T("Take the package to Zenek in the Ashlands"),
                        Kind = ObjectiveKind.GoToTrader,
                        TargetTrader = "spalony_zenek",
                        Radius = 25f
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Give Midka's package to Zenek"),
                        Kind = ObjectiveKind.Deliver,
                        TargetTrader = "spalony_zenek",
                        Needs = { new RewardDef("IT_ZenekSupplies", 1) },
                        Dialogue = Tr.T(
                            "Is that... from Midka? Through Tyrron? Gods. I thought nobody was coming.\n\n" +
                            "I came here for one quick run. One. Then the ground caught fire, then my boots caught fire, then I caught fire. I've been sitting here ever since, smoking quietly.\n\n" +
                            "Thank you. Truly. Bandages, salve... ow. Ow. That's good. Tell Tyrron I'm alive, and that I'll be back on his content as soon as my eyebrows grow back."
                        )
                    },
                    
                    new ObjectiveDef
                    {
                        Text = Tr.T("Report back to Tyrron"),
                        Kind = ObjectiveKind.TurnIn
                    }
                }
            });

            // Appends one biome shard reward to each quest after the whole list is built, so the
            // rewards written above come first and the shard comes last. For a quest owned by a
            // registered, non-legendary trader, Rewards grows by exactly one entry: midka_q1,
            // written with one Coins entry, ends with two. The loop runs once per quest, so a
            // trader with six quests gets one shard entry on each of the six.
            foreach (QuestDef q in all)
            {
                // Finds the owner by ordinal, case-sensitive string equality between a registry
                // entry's Id and the quest's TraderId, taking the first match if several share an
                // Id. FirstOrDefault returns null when nothing matches, for example when a
                // TraderId is mistyped. The search is linear and repeated per quest. Because this
                // runs during type initialization, an exception here would become
                // TypeInitializationException for QuestCatalog; for example, FirstOrDefault throws
                // ArgumentNullException on a null Traders sequence.
                TraderDefinition owner = TraderRegistry.Traders.FirstOrDefault(t => t.Id == q.TraderId);
                // Skips the shard in two cases: no registered trader has this Id, or the owner's
                // IsLegendary is true. In both cases the quest keeps only the rewards written in
                // its definition. The skip is silent, so a TraderId typo shows up only as a
                // missing shard reward.
                if (owner == null || owner.IsLegendary) continue;
                // The shard prefab comes from ShardReward.PrefabOf, called with the owner's Biome,
                // and the count is 1. Every quest of one trader therefore passes the same Biome
                // value, whatever place the quest itself sends the player to. Add works on the
                // same Rewards collection the collection initializer filled.
                q.Rewards.Add(new RewardDef(ShardReward.PrefabOf(owner.Biome), 1));
            }
            // Publishes the finished list only after the shard loop, so All is filled once with
            // every quest already carrying its appended reward. The runtime holds other threads
            // back until this static constructor completes, so no reader sees All before this
            // assignment.
            All = all;
        }
    }
}
