/*
 * Runs an automated training session for the local player against one storage dummy, with all
 * state held in static fields so only one session exists at a time. Start checks the dummy's
 * stored minutes, the equipment and, for bows and crossbows, the carried ammunition. It then
 * either begins a timed walk toward the dummy or anchors and freezes the player on the spot. Each
 * frame Tick turns the player toward the dummy, restores durability and ammunition, switches
 * resting by stamina, fires blocked hits in block mode and drains the stored minutes. Controls
 * rewrites the player's input and Hold snaps drift back to the anchor. Stop writes the remaining
 * time back to the dummy and releases the rigidbody.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dummy;

// Trains a weapon or the shield against a storage dummy.
internal static class Training
{
    internal static bool Active;
    internal static bool Paused;
    internal static bool BlockMode;
    internal static bool Resting;
    internal static bool Approaching;
    /// <summary>
    /// Deadline in Time.time seconds for the walk, set 8 seconds after Start; Tick stops the
    /// session when it passes.
    /// </summary>
    private static float approachUntil;
    internal static TrainingDummyBase Dummy;
    internal static int Swings;
    internal static int Gains;
    /// <summary>
    /// Last status text, written by Say and by Tick's resting messages even when nothing is shown
    /// on screen.
    /// </summary>
    internal static string Note = "";

    /// <summary>
    /// A current weapon with one of these skills, or a Ranged one, counts as something to train
    /// with.
    /// </summary>
    private static readonly HashSet<Skills.SkillType> Melee = new()
    {
        Skills.SkillType.Swords, Skills.SkillType.Axes, Skills.SkillType.Clubs, Skills.SkillType.Polearms,
        Skills.SkillType.Unarmed, Skills.SkillType.Knives, Skills.SkillType.Pickaxes, Skills.SkillType.Spears,
    };
    /// <summary>
    /// These skills route input through RangedControls and need carried ammunition.
    /// </summary>
    private static readonly HashSet<Skills.SkillType> Ranged = new() { Skills.SkillType.Bows, Skills.SkillType.Crossbows };

    /// <summary>
    /// Per item, the durability Guard holds it at during this session; cleared in Start so
    /// baselines are taken fresh.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData, float> durability = new();
    /// <summary>
    /// Ammunition counts by prefab name from the last Guard call; cleared on Start and SetMode so
    /// the next Guard only records and refills nothing.
    /// </summary>
    private static readonly Dictionary<string, int> ammoSeen = new();

    /// <summary>
    /// Timers are Time.time seconds; remaining is in minutes of training.
    /// </summary>
    private static float remaining, nextAttack, nextBlock, nextSave, nextBeat, blockHeldAt;
    /// <summary>
    /// Horizontal position Hold pins the player to; only x and z are used.
    /// </summary>
    private static Vector3 anchor;
    private static Rigidbody frozenBody;
    private static RigidbodyConstraints savedConstraints;
    /// <summary>
    /// blocking marks that the block press was already sent, and drawing that a bow is mid-draw.
    /// </summary>
    private static bool blocking, drawing;
    /// <summary>
    /// In metres: the walk ends at a gap of 1.0 m or less, Start walks when the gap exceeds 1.4 m,
    /// and training pauses above 2.5 m.
    /// </summary>
    private const float StandDistance = 1.0f;
    /// <summary>
    /// Nothing here resets it, so the gap is logged only once.
    /// </summary>
    private static bool loggedGap;

    // Holds the player planted while a dummy is active by freezing horizontal movement of the rigidbody.
    private static void Freeze(Player player)
    {
        // Restores any earlier body first; otherwise savedConstraints would capture flags that
        // were already frozen.
        Unfreeze();
        var body = player != null ? player.GetComponent<Rigidbody>() : null;
        if (body == null)
        {
            return;
        }
        frozenBody = body;
        savedConstraints = body.constraints;
        // The OR keeps the existing constraints and only adds X and Z, so the player can still
        // fall or rise.
        body.constraints = savedConstraints | RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
    }

    private static void Unfreeze()
    {
        if (frozenBody != null)
        {
            // Puts back exactly what Freeze captured, so the frozen flags never outlive the
            // session.
            frozenBody.constraints = savedConstraints;
        }
        frozenBody = null;
    }

    internal static void Capabilities(Player player, out bool canAttack, out bool canBlock, out string weapon)
    {
        // With no player, both abilities stay false and the name stays "nothing".
        canAttack = canBlock = false;
        weapon = "nothing";
        if (player == null)
        {
            return;
        }
        var current = player.GetCurrentWeapon();
        var left = player.LeftItem;
        if (current != null)
        {
            // A right-hand item whose skill is in neither set, such as a tool outside these lists,
            // leaves canAttack false.
            canAttack = Melee.Contains(current.m_shared.m_skillType) || Ranged.Contains(current.m_shared.m_skillType);
            weapon = Localization.instance != null ? Localization.instance.Localize(current.m_shared.m_name) : current.m_shared.m_name;
        }
        // The shield check is independent of the right hand, so block mode works with any weapon
        // or none.
        canBlock = left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
    }

    internal static string NothingToTrain => DummySettings.T("You stupid? What do you want to train with it?");
    internal static string NeedShield => DummySettings.T("You need a shield in your hand to train blocking.");

    // The requested binding's icon, so the bar shows the shield when shield training is selected.
    internal static Sprite TrainingIcon(Player player, bool block)
    {
        if (player == null)
        {
            return null;
        }
        var item = block ? player.LeftItem : player.GetCurrentWeapon();
        // GetIcon is guarded so an item that fails to produce an icon yields null instead of
        // throwing.
        try { return item != null ? item.GetIcon() : null; }
        catch { return null; }
    }

    // The requested binding's item, so the bar can be readied for it before Start runs.
    internal static ItemDrop.ItemData TrainedItem(Player player, bool block)
    {
        if (player == null)
        {
            return null;
        }
        return block ? player.LeftItem : player.GetCurrentWeapon();
    }

    internal static Skills.SkillType TrainedSkill(Player player, bool block)
    {
        if (player == null)
        {
            return Skills.SkillType.None;
        }
        // Block training always reports Blocking, whether or not a shield is held.
        if (block)
        {
            return Skills.SkillType.Blocking;
        }
        var current = player.GetCurrentWeapon();
        return current != null ? current.m_shared.m_skillType : Skills.SkillType.None;
    }

    internal static string SkillName(Skills.SkillType skill)
    {
        // For example, Swords gives "$skill_swords", which is localized; without a localization
        // instance the enum name is returned.
        var key = "$skill_" + skill.ToString().ToLowerInvariant();
        return Localization.instance != null ? Localization.instance.Localize(key) : skill.ToString();
    }

    // Sets the mode on its own, without looking for a dummy.
    internal static bool SetMode(bool block)
    {
        var player = Player.m_localPlayer;
        Capabilities(player, out var canAttack, out var canBlock, out var weapon);
        if (block ? !canBlock : !canAttack)
        {
            Say(block ? NeedShield : NothingToTrain);
            return false;
        }
        // BlockMode has to be set before IsRanged runs, because IsRanged returns false while
        // BlockMode is true.
        BlockMode = block;
        blocking = false;
        drawing = false;
        ammoSeen.Clear();
        // A ranged weapon with no matching ammunition is refused. BlockMode is then set to true
        // and false is returned.
        if (!block && IsRanged(player) && AmmoOf(player).Count == 0)
        {
            Say(DummySettings.T("Put some ammunition in your inventory first (it is not used up)."));
            BlockMode = true;
            return false;
        }
        Say(block ? DummySettings.T("Training the block.") : DummySettings.F("Training: {0}.", weapon));
        return true;
    }

    internal static bool Swinging(TrainingDummyBase dummy)
    {
        // True only for the dummy being trained on, after the walk has finished and while not
        // paused.
        return Active && !Paused && !Approaching && Dummy == dummy;
    }

    internal static bool Start(TrainingDummyBase dummy, bool blockMode)
    {
        var player = Player.m_localPlayer;
        if (player == null || dummy == null)
        {
            return false;
        }
        if (dummy.BusyWithOther)
        {
            Say(DummySettings.T("Somebody else is training on this dummy."));
            return false;
        }
        // Stored is in minutes, so at least 0.05 minutes (3 seconds) of training must be stored.
        if (dummy.Stored < 0.05f)
        {
            Say(DummySettings.NeedMaterials);
            return false;
        }
        Capabilities(player, out var canAttack, out var canBlock, out var weapon);
        if (blockMode ? !canBlock : !canAttack)
        {
            Say(blockMode ? NeedShield : NothingToTrain);
            return false;
        }
        // Assigned before the ammunition check because IsRanged reads BlockMode.
        BlockMode = blockMode;
        if (!blockMode && IsRanged(player) && AmmoOf(player).Count == 0)
        {
            Say(DummySettings.T("Put some ammunition in your inventory first (it is not used up)."));
            return false;
        }
        // Clearing both maps makes the first Guard call record baselines rather than restore stale
        // values from an earlier session.
        durability.Clear();
        ammoSeen.Clear();
        drawing = false;
        Dummy = dummy;
        BlockMode = blockMode;
        remaining = dummy.Stored;
        Active = true;
        Paused = false;
        Resting = false;
        Swings = 0;
        Gains = 0;
        // First swing after 0.6 s, first blocked hit after 1.5 s, first save after 1 s.
        nextAttack = Time.time + 0.6f;
        nextBlock = Time.time + 1.5f;
        nextSave = Time.time + 1f;
        blocking = false;
        // Start stamps the dummy with true, Tick repeats the stamp every second or two while the
        // session runs, and Stop stamps it with false.
        dummy.Stamp(true);
        // Walk up before the player is frozen.
        Approaching = false;
        // Far with training false uses the tighter 1.4 m limit. The player walks if farther and is
        // settled in place otherwise.
        if (Far(player, false))
        {
            Approaching = true;
            approachUntil = Time.time + 8f;
        }
        else
        {
            Settle(player);
        }
        Say(blockMode ? DummySettings.T("Training the block.") : DummySettings.F("Training: {0}.", weapon), false);
        return true;
    }

    // Freezing has to wait for the walk.
    private static void Settle(Player player)
    {
        // Anchor and freeze are taken together at the arrival spot, so Hold and the constraints
        // agree on where the player stands.
        Approaching = false;
        anchor = player.transform.position;
        Freeze(player);
    }

    internal static void Resume()
    {
        if (!Active || Dummy == null)
        {
            return;
        }
        var player = Player.m_localPlayer;
        // Resume uses the looser 2.5 m limit that Tick also uses during training.
        if (player != null && Far(player, true))
        {
            Say(DummySettings.T("Step up to the dummy to continue."));
            return;
        }
        if (player != null)
        {
            // Re-anchoring at the current spot keeps Hold from yanking the player back to an older
            // position.
            anchor = player.transform.position;
        }
        Paused = false;
        Resting = false;
        nextAttack = Time.time + 0.6f;
        Say(DummySettings.T("Training continues."), false);
    }

    internal static void Pause(string why)
    {
        if (Active)
        {
            // quit is true, so Stop scolds the dummy after ending the session.
            Stop(why, true);
        }
    }

    internal static void Stop(string why, bool quit = false)
    {
        // Dummy and Active are captured before the reset below, so the scold still reaches the
        // dummy and happens only if a session was running.
        var dummy = Dummy;
        var was = Active;
        if (Dummy != null)
        {
            // Save must run before Active is cleared, because Save writes only while Active.
            Save();
            Dummy.Stamp(false);
        }
        Unfreeze();
        Active = false;
        Paused = false;
        Resting = false;
        Approaching = false;
        blocking = false;
        Dummy = null;
        // An empty reason ends the session silently.
        if (why != "")
        {
            Say(why, false);
        }
        if (quit && was && dummy != null)
        {
            dummy.Scold();
        }
    }

    private static void Save()
    {
        // Writes the current remaining minutes into the dummy's storage.
        if (Dummy != null && Active)
        {
            Dummy.SetStored(remaining);
        }
    }

    internal static void Add(float minutes)
    {
        // Clamped to the capacity: with 25 minutes left, adding 10 to a capacity of 30 gives 30.
        remaining = Mathf.Min(TrainingItems.Capacity, remaining + minutes);
        Save();
    }

    private static void Say(string text, bool warning = true)
    {
        Note = text;
        // Warnings show in the centre and other notes top left; empty text only clears Note.
        if (Player.m_localPlayer != null && text != "")
        {
            Player.m_localPlayer.Message(warning ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text);
        }
    }

    internal static bool IsRanged(Player player)
    {
        var weapon = player != null ? player.GetCurrentWeapon() : null;
        // In block mode this is false even while a bow is held.
        return !BlockMode && weapon != null && Ranged.Contains(weapon.m_shared.m_skillType);
    }

    // Flat distance to the dummy's closest point.
    private static float Gap(Player player)
    {
        var away = Dummy.Closest(player.transform.position) - player.transform.position;
        // Height is dropped so only the flat distance counts.
        away.y = 0;
        return away.magnitude;
    }

    private static bool Far(Player player, bool training)
    {
        if (Dummy == null)
        {
            return true;
        }
        if (IsRanged(player))
        {
            // Ranged training only needs to stay within 30 m and skips the log.
            return Gap(player) > 30f;
        }
        var gap = Gap(player);
        if (!loggedGap)
        {
            loggedGap = true;
            DummySettings.Log.LogInfo($"Training Dummy: gap to the dummy {gap:0.00} m, colliders: {Dummy.ColliderKinds()}");
        }
        // With StandDistance 1.0, training tolerates 2.5 m and Start tolerates 1.4 m.
        return gap > StandDistance + (training ? 1.5f : 0.4f);
    }

    // Ammunition the player carries, by prefab name.
    private static Dictionary<string, int> AmmoOf(Player player)
    {
        // Sums stacks of every Ammo item whose ammo type matches the weapon, keyed by drop prefab
        // name. Returns an empty map when there is no weapon or no ammo type.
        var result = new Dictionary<string, int>();
        var weapon = player.GetCurrentWeapon();
        if (weapon == null)
        {
            return result;
        }
        var ammoType = weapon.m_shared.m_ammoType;
        if (string.IsNullOrEmpty(ammoType))
        {
            return result;
        }
        foreach (var item in player.GetInventory().GetAllItems())
        {
            // Items without a drop prefab are skipped, since the name is needed to re-create them
            // in Guard.
            if (item.m_shared.m_ammoType == ammoType && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_dropPrefab != null)
            {
                result.TryGetValue(item.m_dropPrefab.name, out var have);
                result[item.m_dropPrefab.name] = have + item.m_stack;
            }
        }
        return result;
    }

    // Gives back durability and ammunition used up while training.
    private static void Guard(Player player)
    {
        // Durability on the first sighting is recorded. A drop is undone, for example recorded 100
        // and now 98 gives 100 again. A rise, as after a repair, becomes the new record.
        foreach (var item in new[] { player.GetCurrentWeapon(), player.LeftItem })
        {
            if (item == null || !item.m_shared.m_useDurability)
            {
                continue;
            }
            if (!durability.TryGetValue(item, out var was))
            {
                durability[item] = item.m_durability;
            }
            else if (item.m_durability < was)
            {
                item.m_durability = was;
            }
            else
            {
                durability[item] = item.m_durability;
            }
        }
        if (!IsRanged(player))
        {
            return;
        }
        // Any shortfall against the last snapshot is added back. With 20 arrows seen and 19 now,
        // one arrow prefab is added.
        var now = AmmoOf(player);
        foreach (var ammo in ammoSeen)
        {
            now.TryGetValue(ammo.Key, out var nowHave);
            if (nowHave < ammo.Value)
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ammo.Key) : null;
                if (prefab != null)
                {
                    player.GetInventory().AddItem(prefab, ammo.Value - nowHave);
                }
            }
        }
        // The snapshot is retaken after refilling, so the next frame compares against the refilled
        // counts.
        ammoSeen.Clear();
        foreach (var ammo in AmmoOf(player))
        {
            ammoSeen[ammo.Key] = ammo.Value;
        }
    }

    internal static void Tick()
    {
        if (!Active)
        {
            return;
        }
        var player = Player.m_localPlayer;
        // A missing or dead player or a missing dummy ends the session without a message.
        if (player == null || player.IsDead() || Dummy == null)
        {
            Stop("");
            return;
        }

        // Walk onto the hitbox first. Nothing else runs yet, so no training time is consumed by it.
        if (Approaching)
        {
            var aim = Dummy.Closest(player.transform.position) - player.transform.position;
            aim.y = 0;
            // Guards against normalizing a zero vector when the player stands on the closest
            // point.
            if (aim.sqrMagnitude > 0.0001f)
            {
                player.SetLookDir(aim.normalized);
            }
            // Arrival needs 1.0 m, tighter than the 1.4 m Start used, so the player ends up well
            // inside the training limit.
            if (Gap(player) <= StandDistance)
            {
                Settle(player);
                // Gives the first swing 0.6 s after arrival, as Start would have.
                nextAttack = Time.time + 0.6f;
                return;
            }
            if (Time.time >= approachUntil)
            {
                Stop(DummySettings.T("You cannot reach the dummy."), false);
                return;
            }
            // Only the stamp is refreshed during the walk; remaining is neither drained nor saved.
            if (Time.time >= nextSave)
            {
                nextSave = Time.time + 1f;
                Dummy.Stamp(true);
            }
            return;
        }

        if (!Paused)
        {
            // Drifting beyond 2.5 m ends the session through Pause, which also scolds the dummy.
            if (Far(player, true))
            {
                Pause("");
                return;
            }
            // Ranged aims from the eyes at the dummy's center.
            if (IsRanged(player))
            {
                // Unlike melee, this keeps the vertical component so shots aim up or down at the
                // centre.
                player.SetLookDir((Dummy.Center() - player.GetEyePoint()).normalized);
            }
            else
            {
                var aim = Dummy.Closest(player.transform.position) - player.transform.position;
                aim.y = 0;
                if (aim.sqrMagnitude > 0.0001f)
                {
                    player.SetLookDir(aim.normalized);
                }
            }
            Guard(player);
            var stamina = player.GetStaminaPercentage();
            // Hysteresis: resting starts below LowStamina and ends only at ResumeStamina or above,
            // and between the two the state is kept.
            if (!Resting && stamina < DummySettings.LowStamina.Value)
            {
                Resting = true;
                Note = DummySettings.T("Resting: waiting for stamina.");
            }
            else if (Resting && stamina >= DummySettings.ResumeStamina.Value)
            {
                Resting = false;
                Note = DummySettings.T("Training.");
            }
            // One blocked hit every 1.5 s, skipped while resting.
            if (BlockMode && !Resting && Time.time >= nextBlock)
            {
                nextBlock = Time.time + 1.5f;
                TakeBlockedHit(player);
            }

            // deltaTime is in seconds and remaining in minutes; a 0.02 s frame removes about
            // 0.00033 minutes. Resting still consumes time.
            remaining -= Time.deltaTime / 60f;
            // The dummy's storage is written once a second, not every frame.
            if (Time.time >= nextSave)
            {
                nextSave = Time.time + 1f;
                Save();
                Dummy.Stamp(true);
            }
            // Clamped to zero and saved before Stop, so storage never goes negative.
            if (remaining <= 0f)
            {
                remaining = 0;
                Save();
                Stop(DummySettings.T("The training is over."), false);
            }
        }
        else if (Time.time >= nextSave)
        {
            // While paused no time is consumed, and the stamp is refreshed every 2 s.
            nextSave = Time.time + 2f;
            Dummy.Stamp(true);
        }
    }

    internal static void Hold()
    {
        // Nothing is pinned during the walk or while paused.
        if (!Active || Paused || Approaching)
        {
            return;
        }
        var player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        var now = player.transform.position;
        var step = new Vector3(now.x - anchor.x, 0f, now.z - anchor.z);
        // 0.0004 is 0.02 squared, so drift under 2 cm is tolerated.
        if (step.sqrMagnitude < 0.0004f)
        {
            return;
        }
        now.x = anchor.x;
        now.z = anchor.z;
        player.transform.position = now;
        var body = player.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.position = now;
            // Horizontal velocity is zeroed but vertical velocity is kept, so gravity and landing
            // still work.
            var velocity = body.linearVelocity;
            body.linearVelocity = new Vector3(0f, velocity.y, 0f);
        }
    }

    /// <summary>
    /// The live countdown while active, otherwise the dummy's stored minutes, or 0 with no dummy.
    /// </summary>
    internal static float Remaining => Active ? remaining : (Dummy != null ? Dummy.Stored : 0f);

    internal static void Controls(ref Vector3 movedir, ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
        ref bool jump, ref bool crouch, ref bool run, ref bool autoRun)
    {
        // While paused the player's own input passes through unchanged.
        if (Paused)
        {
            return;
        }
        var player = Player.m_localPlayer;

        // Moving or jumping during the walk ends it.
        if (Approaching)
        {
            // When PauseOnMove is on, any movement or jump during the walk ends the session.
            if (DummySettings.PauseOnMove.Value && (movedir.sqrMagnitude > 0.01f || jump))
            {
                Stop("");
                return;
            }
            // A constant forward input walks the player along the look direction Tick sets each
            // frame.
            movedir = new Vector3(0f, 0f, 1f);
            run = false;
            jump = false;
            crouch = false;
            autoRun = false;
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            block = false;
            blockHold = false;
            return;
        }

        // Once settled, the same check ends the session through Pause, with a scold.
        if (DummySettings.PauseOnMove.Value && (movedir.sqrMagnitude > 0.01f || jump))
        {
            Pause("");
            return;
        }
        movedir = Vector3.zero;
        run = false;
        jump = false;
        crouch = false;
        autoRun = false;
        secondaryAttack = false;
        secondaryAttackHold = false;

        if (BlockMode)
        {
            attack = false;
            attackHold = false;
            // blockHold stays on except while resting, and resting releases the shield.
            blockHold = !Resting;
            // Press the block once, then keep holding it.
            block = !Resting && !blocking;
            // Clearing blocking when resting makes a fresh press be sent once stamina returns.
            blocking = !Resting;
            return;
        }
        block = false;
        blockHold = false;

        // Swing when ready. Bows and crossbows are handled apart.
        if (player != null && IsRanged(player))
        {
            RangedControls(player, ref attack, ref attackHold);
            return;
        }
        // Melee presses attack only outside an attack and at least 0.3 s apart; Swings counts
        // presses, not hits.
        if (!Resting && player != null && !player.InAttack() && Time.time >= nextAttack)
        {
            attack = true;
            attackHold = false;
            nextAttack = Time.time + 0.3f;
            Swings++;
        }
        else
        {
            attack = false;
            attackHold = false;
        }
    }

    private static void RangedControls(Player player, ref bool attack, ref bool attackHold)
    {
        // Both inputs default to released, so any branch that returns early sends nothing.
        attack = false;
        attackHold = false;
        if (Resting)
        {
            drawing = false;
            return;
        }
        var weapon = player.GetCurrentWeapon();
        var shared = weapon != null ? weapon.m_shared.m_attack : null;
        if (shared == null)
        {
            return;
        }
        // A weapon that needs reloading is held until it is loaded.
        if (shared.m_requiresReload && !player.IsWeaponLoaded())
        {
            // Attack is pressed only when no attack is running, and held until the weapon reports
            // loaded.
            attack = !player.InAttack();
            attackHold = true;
            return;
        }
        // A bow is held until fully drawn, then released.
        if (shared.m_bowDraw)
        {
            // A new draw starts only when no draw or attack is running and the cooldown has
            // passed.
            if (!drawing && !player.InAttack() && Time.time >= nextAttack)
            {
                attack = true;
                attackHold = true;
                drawing = true;
            }
            else if (drawing)
            {
                // At 98% draw the hold is released to shoot, followed by a 0.5 s cooldown; the
                // shot is counted at release.
                if (player.GetAttackDrawPercentage() >= 0.98f)
                {
                    drawing = false;
                    attackHold = false;
                    nextAttack = Time.time + 0.5f;
                    Swings++;
                }
                else
                {
                    attackHold = true;
                }
            }
            return;
        }
        // Other ranged weapons get a single press every 0.5 s.
        if (!player.InAttack() && Time.time >= nextAttack)
        {
            attack = true;
            nextAttack = Time.time + 0.5f;
            Swings++;
        }
    }

    // Same call as when an attack lands, so wear and blocking skill register.
    private static readonly System.Reflection.MethodInfo BlockAttack =
        AccessTools.Method(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) });

    private static void TakeBlockedHit(Player player)
    {
        // If the method was not found, block training runs without hits.
        if (BlockAttack == null)
        {
            return;
        }

        try
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = 1f;
            // The hit comes from in front, 1 m ahead and 1 m up, carrying 1 blunt damage with no
            // push or stagger.
            hit.m_dir = -player.transform.forward;
            hit.m_point = player.transform.position + player.transform.forward + Vector3.up;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_blockable = true;
            hit.m_dodgeable = false;
            // The attacker argument is null, and the hit is marked blockable and not dodgeable.
            BlockAttack.Invoke(player, new object[] { hit, null });
        }
        catch (System.Exception exception)
        {
            // A failing hit is only logged, and the session keeps running.
            DummySettings.Log.LogWarning($"The blocked hit failed: {exception.Message}");
        }
    }
}
