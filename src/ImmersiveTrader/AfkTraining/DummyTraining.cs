/*
 * Runs an idle training session for the local player on one dummy, keeping all of its state in
 * static fields. Start checks the dummy, its stored minutes and what the player holds, then claims
 * the dummy. If the player is too far away, they first walk up to it; otherwise they are settled
 * in place. Tick counts the stored minutes down by frame time, writes them back to the dummy every
 * second, and ends the session when they run out or the player leaves. Controls rewrites the
 * player's input to swing, block or draw, Hold pins them to the anchor, and Guard restores weapon
 * durability and ammunition. Stop saves the minutes, releases the dummy and lifts the freeze.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.AfkTraining
{
    internal static class DummyTraining
    {
        internal static bool Active;
        internal static bool Paused;
        internal static bool BlockMode;
        internal static bool Resting;
        internal static bool Approaching;
        /// <summary>
        /// A Time.time deadline, 8 seconds after Start, for reaching the dummy while approaching.
        /// </summary>
        private static float approachUntil;
        internal static DummyUse Dummy;
        internal static string Note = "";
        internal static int Swings, Gains;

        /// <summary>
        /// remaining is in minutes, the same unit as the dummy's Stored value. The next* fields are
        /// Time.time deadlines.
        /// </summary>
        private static float remaining, nextAttack, nextBlock, nextSave, nextBeat;
        private static float blockHeldAt;
        /// <summary>
        /// Set by Settle and Resume. Hold pulls the player back to this spot horizontally.
        /// </summary>
        private static Vector3 anchor;
        private static Rigidbody frozenBody;
        private static RigidbodyConstraints savedConstraints;
        /// <summary>
        /// True once block has been pressed, so that Controls sends a single press and then only
        /// holds.
        /// </summary>
        private static bool blocking;

        // Stops the player from being pushed sideways by the dummy or shoved by attacks while training.
        private static void Freeze(Player player)
        {
            // Unfreezing first keeps a second Freeze from recording the already frozen constraints
            // as the originals, which would leave them frozen after Unfreeze.
            Unfreeze();
            Rigidbody body = player != null ? player.GetComponent<Rigidbody>() : null;
            if (body == null) return;
            frozenBody = body;
            savedConstraints = body.constraints;
            // Only X and Z are frozen, so the player can still move vertically.
            body.constraints = savedConstraints | RigidbodyConstraints.FreezePositionX
                | RigidbodyConstraints.FreezePositionZ;
        }

        private static void Unfreeze()
        {
            if (frozenBody != null) frozenBody.constraints = savedConstraints;
            frozenBody = null;
        }

        /// <summary>
        /// Only these skill types, plus the two ranged ones, count as an attack that can be
        /// trained. Any other current weapon still gives a name but canAttack stays false.
        /// </summary>
        private static readonly HashSet<Skills.SkillType> Melee = new HashSet<Skills.SkillType>
            { Skills.SkillType.Axes, Skills.SkillType.Clubs, Skills.SkillType.Knives,
              Skills.SkillType.Polearms, Skills.SkillType.Spears, Skills.SkillType.Swords,
              Skills.SkillType.Pickaxes, Skills.SkillType.Unarmed };
        private static readonly HashSet<Skills.SkillType> Ranged = new HashSet<Skills.SkillType>
            { Skills.SkillType.Bows, Skills.SkillType.Crossbows };

        internal static void Capabilities(Player player, out bool canAttack, out bool canBlock, out string weapon)
        {
            canAttack = canBlock = false;
            weapon = "nothing";
            if (player == null) return;
            ItemDrop.ItemData current = player.GetCurrentWeapon();
            ItemDrop.ItemData left = player.LeftItem;

            if (current != null)
            {
                canAttack = Melee.Contains(current.m_shared.m_skillType) || Ranged.Contains(current.m_shared.m_skillType);
                weapon = Localization.instance != null ? Localization.instance.Localize(current.m_shared.m_name) : current.m_shared.m_name;
            }

            // Blocking can only be trained when the left hand holds an item of the Shield type.
            // The current weapon plays no part.
            canBlock = left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        // The icon of the currently trained item, for the panel.
        internal static Sprite TrainingIcon(Player player, bool block)
        {
            if (player == null) return null;
            ItemDrop.ItemData item = block ? player.LeftItem : player.GetCurrentWeapon();
            // Any failure while getting the icon gives no icon rather than an error in the panel.
            try { return item != null ? item.GetIcon() : null; } catch { return null; }
        }

        /// <summary>
        /// Found by reflection. If the method is not found this stays null and TakeBlockedHit does
        /// nothing.
        /// </summary>
        private static readonly MethodInfo BlockAttack = AccessTools.Method(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) });

        // A blockable hit with no attacker, handed to the game's own block handling.
        private static void TakeBlockedHit(Player player)
        {
            if (BlockAttack == null) return;
            try
            {
                // A 1-point blunt hit from straight ahead with no push or stagger, so blocking it
                // does not move the player. The null attacker is passed as the second argument.
                var hit = new HitData();
                hit.m_damage.m_blunt = 1f;
                hit.m_dir = -player.transform.forward;
                hit.m_point = player.transform.position + player.transform.forward + Vector3.up;
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
                hit.m_blockable = true;
                hit.m_dodgeable = false;
                BlockAttack.Invoke(player, new object[] { hit, null });
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("The blocked hit failed: " + ex.Message); }
        }

        internal static ItemDrop.ItemData TrainedItem(Player player, bool block)
        {
            if (player == null) return null;
            return block ? player.LeftItem : player.GetCurrentWeapon();
        }

        // The skill behind what you are using: the weapon, or "Blocking" for a shield.
        internal static Skills.SkillType TrainedSkill(Player player, bool block)
        {
            if (player == null) return Skills.SkillType.None;
            if (block) return Skills.SkillType.Blocking;
            ItemDrop.ItemData w = player.GetCurrentWeapon();
            return w != null ? w.m_shared.m_skillType : Skills.SkillType.None;
        }

        // A skill's name in the game: "$skill_axes" is the key, Localize gives "Axes".
        // Used for weapon skills and for "Blocking" alike.
        internal static string SkillName(Skills.SkillType skill)
        {
            string key = "$skill_" + skill.ToString().ToLowerInvariant();
            return Localization.instance != null ? Localization.instance.Localize(key) : skill.ToString();
        }

        // What you are holding says which mode is possible, so the player chooses
        // rather than being told "you need X" after clicking Start.
        internal static bool SetMode(bool block)
        {
            Player player = Player.m_localPlayer;
            Capabilities(player, out bool canAttack, out bool canBlock, out string weapon);
            // For example, block is true but there is no shield, so the player gets NeedShield and
            // the mode stays unchanged.
            if (block ? !canBlock : !canAttack)
            {
                Say(block ? NeedShield : NothingToTrain, true);
                return false;
            }

            // BlockMode must be set before IsRanged, because IsRanged always returns false while
            // BlockMode is true.
            BlockMode = block;
            blocking = false;

            // A new mode starts with no draw in progress and no remembered ammunition.
            drawing = false;
            ammoSeen.Clear();

            if (!block && IsRanged(player) && AmmoOf(player).Count == 0)
            {
                Say("Put some ammunition in your inventory first (it is not used up).", true);
                // A ranged weapon with no ammunition leaves the block mode selected and reports
                // failure.
                BlockMode = true;
                return false;
            }

            Say(block ? "Training the block." : "Training: " + weapon + ".", true);
            return true;
        }

        internal static bool Swinging(DummyUse dummy) { return Active && !Paused && !Approaching && Dummy == dummy; }

        internal static bool Start(DummyUse dummy, bool blockMode)
        {
            Player player = Player.m_localPlayer;
            if (player == null || dummy == null) return false;
            if (dummy.BusyWithOther)
            {
                Say("Somebody else is training on this dummy.", true);
                return false;
            }

            // Less than 0.05 stored minutes, which is 3 seconds, is refused.
            if (dummy.Stored < 0.05f)
            {
                Say("Put your own materials into the dummy first (Add Fuel).", true);
                return false;
            }

            Capabilities(player, out bool canAttack, out bool canBlock, out string weapon);
            if (blockMode ? !canBlock : !canAttack)
            {
                Say(blockMode ? NeedShield : NothingToTrain, true);
                return false;
            }

            BlockMode = blockMode;
            // BlockMode has just been set, so IsRanged sees the requested mode.
            if (!blockMode && IsRanged(player) && AmmoOf(player).Count == 0)
            {
                Say("Put some ammunition in your inventory first (it is not used up).", true);
                return false;
            }

            // The memory of the previous session is cleared, so durability and ammunition counts
            // from it are never restored onto this one.
            durability.Clear();
            ammoSeen.Clear();
            drawing = false;

            Dummy = dummy;
            BlockMode = blockMode;
            // The session spends this copy. Save and Stop write it back to the dummy.
            remaining = dummy.Stored;
            Active = true;
            Paused = false;
            Resting = false;
            Swings = Gains = 0;
            // The first swing comes 0.6 seconds after start and the first save 1 second after.
            nextAttack = Time.time + 0.6f;
            nextBlock = Time.time + 1.5f;
            nextSave = Time.time + 1f;
            blocking = false;
            dummy.Stamp(true); // nobody else can train on this dummy meanwhile

            // The player walks up to the dummy before training starts.
            Approaching = false;
            // Far(player, false) allows 1.4 m for melee and 30 m for ranged. A player beyond that
            // gets 8 seconds to walk up.
            if (Far(player, false))
            {
                Approaching = true;
                approachUntil = Time.time + 8f;
            }
            else
            {
                Settle(player);
            }

            Say(blockMode ? "Training the block." : "Training: " + weapon + ".", false);
            return true;
        }

        private static void Settle(Player player)
        {
            Approaching = false;
            anchor = player.transform.position;
            Freeze(player);
        }

        internal static void Resume()
        {
            if (!Active || Dummy == null) return;
            Player player = Player.m_localPlayer;
            // The training threshold of 2.5 m for melee applies here.
            if (player != null && Far(player, true))
            {
                Say("Step up to the dummy to continue.", true);
                return;
            }

            // The anchor moves to where the player now stands, so Hold does not pull them back to
            // the old spot.
            if (player != null) anchor = player.transform.position;
            Paused = false;
            Resting = false;
            nextAttack = Time.time + 0.6f;
            Say("Training continues.", false);
        }

        // Interrupting the training ends it, and the dummy scolds the player for quitting.
        internal static void Pause(string why)
        {
            // Quit is true, so a running session ends with the dummy scolding the player.
            if (Active) Stop(why, true);
        }

        internal static void Stop(string why, bool quit = false)
        {
            // The dummy and the active flag are captured before Stop clears them, because the
            // scold at the end needs both.
            DummyUse was = Dummy;
            bool trained = Active;

            if (Dummy != null)
            {
                // Saving comes before Active is cleared. Save writes only while Active is true, so
                // doing it in the other order would lose the minutes spent.
                Save();
                Dummy.Stamp(false);
            }

            Unfreeze();
            Active = Paused = Resting = Approaching = blocking = false;
            Dummy = null;
            if (why != "") Say(why, false);
            if (quit && trained && was != null) was.Scold();
        }

        private static void Save()
        {
            if (Dummy != null && Active) Dummy.SetStored(remaining);
        }

        /// <summary>
        /// While training, this is the live countdown. Otherwise it is the dummy's stored amount,
        /// or 0 when there is no dummy.
        /// </summary>
        internal static float Remaining { get { return Active ? remaining : Dummy != null ? Dummy.Stored : 0f; } }

        internal static void Add(float minutes)
        {
            // Clamped to Capacity. For example, with a capacity of 30, remaining 28 plus 5 gives
            // 30. Save writes to the dummy only during an active session.
            remaining = Mathf.Min(DummyItems.Capacity, remaining + minutes);
            Save();
        }

        private static void Say(string text, bool warning = true)
        {
            Note = text;
            // Warnings appear in the centre and notes at the top left. Empty text clears Note
            // without showing a message.
            if (Player.m_localPlayer != null && text != "") Player.m_localPlayer.Message(warning ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text);
        }

        internal const string NothingToTrain = "You stupid? What do you want to train with it?";
        internal const string NeedShield = "You need a shield in your hand to train blocking.";

        internal static bool IsRanged(Player player)
        {
            ItemDrop.ItemData wep = player != null ? player.GetCurrentWeapon() : null;
            return !BlockMode && wep != null && Ranged.Contains(wep.m_shared.m_skillType);
        }

        private const float StandDistance = 1f;

        /// <summary>
        /// The horizontal distance to the dummy's nearest point, with the height difference
        /// ignored.
        /// </summary>
        private static float Gap(Player player)
        {
            Vector3 closest = Dummy.Closest(player.transform.position);
            Vector3 flat = closest - player.transform.position; flat.y = 0;
            return flat.magnitude;
        }

        private static bool loggedGap;
        private static bool Far(Player player, bool training)
        {
            if (Dummy == null) return true;
            // Ranged training only requires being within 30 m.
            if (IsRanged(player)) return Gap(player) > 30f;

            float gap = Gap(player);
            // The gap is logged only once, since nothing resets the flag.
            if (!loggedGap)
            {
                loggedGap = true;
                Plugin.Log.LogInfo("Training Dummy: gap to the dummy " + gap.ToString("0.00") + " m, colliders: " + Dummy.ColliderKinds());
            }

            // For example, 1 + 1.5 gives 2.5 m while training, and 1 + 0.4 gives 1.4 m when
            // starting without an approach.
            return gap > StandDistance + (training ? 1.5f : 0.4f);
        }

        /// <summary>
        /// Keyed by item instance, holding the last durability seen for each.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, float> durability = new Dictionary<ItemDrop.ItemData, float>();
        private static readonly Dictionary<string, int> ammoSeen = new Dictionary<string, int>();
        private static bool drawing;

        // Weapons and ammunition are not used up by training: the durability and the
        // ammunition count are remembered and restored.
        private static Dictionary<string, int> AmmoOf(Player player)
        {
            // Sums the stacks of matching ammunition by drop prefab name. For example, two arrow
            // stacks of 20 and 15 give 35 under one name. Items without a drop prefab are skipped.
            Dictionary<string, int> amounts = new Dictionary<string, int>();
            ItemDrop.ItemData wep = player.GetCurrentWeapon();
            if (wep == null) return amounts;
            string wanted = wep.m_shared.m_ammoType;
            if (string.IsNullOrEmpty(wanted)) return amounts;

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_ammoType != wanted || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) continue;
                if (item.m_dropPrefab == null) continue;
                amounts.TryGetValue(item.m_dropPrefab.name, out int have);
                amounts[item.m_dropPrefab.name] = have + item.m_stack;
            }
            return amounts;
        }

        private static void Guard(Player player)
        {
            // The first time an item is seen, its durability is recorded. A drop below that is
            // undone, and any rise, such as a repair, becomes the new value to keep.
            foreach (ItemDrop.ItemData item in new[] { player.GetCurrentWeapon(), player.LeftItem })
            {
                if (item == null || !item.m_shared.m_useDurability) continue;
                if (!durability.TryGetValue(item, out float before)) durability[item] = item.m_durability;
                else if (item.m_durability < before) item.m_durability = before; // spent, not gone
                else durability[item] = item.m_durability;
            }

            if (!IsRanged(player)) return;

            Dictionary<string, int> now = AmmoOf(player);
            // Every shortfall since the last snapshot is added back. For example, 35 arrows before
            // and 34 now adds 1 arrow of that prefab.
            foreach (KeyValuePair<string, int> was in ammoSeen)
            {
                now.TryGetValue(was.Key, out int left);
                if (left >= was.Value) continue;

                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(was.Key) : null;
                if (prefab != null) player.GetInventory().AddItem(prefab, was.Value - left);
            }

            // The snapshot is taken again after restoring, so the same loss is not refunded twice.
            ammoSeen.Clear();
            foreach (KeyValuePair<string, int> item in AmmoOf(player)) ammoSeen[item.Key] = item.Value;
        }

        internal static void Tick()
        {
            if (!Active) return;

            Player player = Player.m_localPlayer;
            // Death, a missing player or a missing dummy ends the session silently and without a
            // scold.
            if (player == null || player.IsDead() || Dummy == null) { Stop(""); return; }

            // While approaching, the player is turned toward the dummy and Controls walks them
            // forward. Reaching 1 m settles them, the 8-second deadline stops the session, and
            // otherwise the claim on the dummy is renewed every second.
            if (Approaching)
            {
                Vector3 ahead = Dummy.Closest(player.transform.position) - player.transform.position; ahead.y = 0;
                if (ahead.sqrMagnitude > 0.0001f) player.SetLookDir(ahead.normalized);

                if (Gap(player) <= StandDistance)
                {
                    Settle(player);
                    nextAttack = Time.time + 0.6f;
                }
                else if (Time.time >= approachUntil)
                {
                    Stop("You cannot reach the dummy.", false);
                }
                else if (Time.time >= nextSave)
                {
                    nextSave = Time.time + 1f;
                    Dummy.Stamp(true);
                }
                return;
            }

            if (Paused)
            {
                if (Time.time >= nextSave) { nextSave = Time.time + 2f; Dummy.Stamp(true); }
                return;
            }

            // Drifting past the training distance ends the session through Pause, so the dummy
            // scolds.
            if (Far(player, true))
            {
                Pause("");
                return;
            }

            // Ranged weapons aim from the eye at the dummy's centre, height included. Melee
            // weapons only turn flat toward its nearest point.
            if (IsRanged(player)) player.SetLookDir((Dummy.Center() - player.GetEyePoint()).normalized);
            else { Vector3 ahead = Dummy.Closest(player.transform.position) - player.transform.position; ahead.y = 0; if (ahead.sqrMagnitude > 0.0001f) player.SetLookDir(ahead.normalized); }
            Guard(player);

            float stam = player.GetStaminaPercentage();
            // The two thresholds keep Resting from flickering. Training stops below LowStamina and
            // resumes only at ResumeStamina.
            if (!Resting && stam < DummyConfig.LowStamina.Value) { Resting = true; Note = "Resting: waiting for stamina."; }
            else if (Resting && stam >= DummyConfig.ResumeStamina.Value) { Resting = false; Note = "Training."; }

            // Minutes keep running while resting. For example, 60 frames of 1/60 s spend 1/60 of a
            // minute.
            remaining -= Time.deltaTime / 60f;

            if (Time.time >= nextSave) { nextSave = Time.time + 1f; Save(); Dummy.Stamp(true); }

            // Reaching zero writes 0 to the dummy before Stop, so the stored amount never ends up
            // negative.
            if (remaining <= 0f)
            {
                remaining = 0f;
                Save();
                Stop("The training is over.", false);
            }
        }

        internal static void Hold()
        {
            if (!Active || Paused || Approaching) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;

            Vector3 p = player.transform.position;
            Vector3 slip = new Vector3(p.x - anchor.x, 0f, p.z - anchor.z); // what a shove left behind
            // Slips under 2 cm are left alone.
            if (slip.sqrMagnitude < 0.02f * 0.02f) return;

            p.x = anchor.x; p.z = anchor.z;
            player.transform.position = p;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = p;
                Vector3 v = body.linearVelocity;
                // Horizontal velocity is cleared so the shove does not continue, while vertical
                // velocity is kept.
                body.linearVelocity = new Vector3(0f, v.y, 0f);
            }
        }

        internal static void Controls(ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool crouch, ref bool run, ref bool autoRun)
        {
            if (Paused) return;
            Player player = Player.m_localPlayer;

            if (Approaching)
            {
                // Moving while still approaching cancels without a scold, because Stop is called
                // with quit false.
                if (DummyConfig.PauseOnMove.Value && (movedir.sqrMagnitude > 0.01f || jump))
                {
                    Stop("");
                    return;
                }
                // The player is pushed straight ahead, and Tick keeps them facing the dummy while
                // the approach lasts.
                movedir = new Vector3(0f, 0f, 1f);
                run = jump = crouch = autoRun = false;
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
                return;
            }

            // Once settled, moving ends the session through Pause, which scolds.
            if (DummyConfig.PauseOnMove.Value && (movedir.sqrMagnitude > 0.01f || jump))
            {
                Pause("");
                return;
            }

            movedir = Vector3.zero;
            run = jump = crouch = autoRun = secondaryAttack = secondaryAttackHold = false;

            if (BlockMode)
            {
                attack = attackHold = false;
                blockHold = !Resting; // actually block, so the guard is measured
                block = !Resting && !blocking; // a single press, not one held down
                // Resting clears this flag, so the block is pressed afresh once stamina returns.
                blocking = !Resting;
            }
            else
            {
                block = blockHold = false;

                if (player != null && IsRanged(player))
                {
                    RangedControls(player, ref attack, ref attackHold);
                }
                else if (!Resting && player != null && !player.InAttack() && Time.time >= nextAttack)
                {
                    attack = true; attackHold = false;
                    nextAttack = Time.time + 0.3f;
                    Swings++;
                }
                else
                {
                    attack = attackHold = false;
                }
            }
        }

        // Bows are held until drawn and crossbows until reloaded, so a single press
        // leaves the weapon mid-draw and nothing is delivered. Hold the button down, let the draw
        // complete, then release; shoot again.
        private static void RangedControls(Player player, ref bool attack, ref bool attackHold)
        {
            // Both buttons start released every frame, and each branch below sets only what it
            // needs.
            attack = attackHold = false;

            // Never while resting, and let go of a draw still in progress.
            if (Resting) { drawing = false; return; }

            ItemDrop.ItemData wep = player.GetCurrentWeapon();
            Attack weaponAttack = wep != null ? wep.m_shared.m_attack : null;
            if (weaponAttack == null) return;

            // A weapon that needs reloading and is not loaded gets the button held. It is pressed
            // only when no attack is already running.
            if (weaponAttack.m_requiresReload && !player.IsWeaponLoaded())
            {
                attack = !player.InAttack();
                attackHold = true;
            }
            else if (weaponAttack.m_bowDraw)
            {
                // Hold the draw, release when it is full, wait, then again.
                if (!drawing && !player.InAttack() && Time.time >= nextAttack) { attack = true; attackHold = true; drawing = true; }
                else if (drawing)
                {
                    // The draw is released at 98%, counted as a shot, and the next one comes 0.5
                    // seconds later.
                    if (player.GetAttackDrawPercentage() >= 0.98f) { drawing = false; attackHold = false; nextAttack = Time.time + 0.5f; Swings++; }
                    else attackHold = true;
                }
            }
            else if (!player.InAttack() && Time.time >= nextAttack)
            {
                attack = true;
                nextAttack = Time.time + 0.5f;
                Swings++;
            }
        }
    }
}
