/*
 * Puts a fishing trader named Rowan on an anchored raft. Spawn or AnchorAt checks the water and
 * creates a marked Raft, and the ShipStart patch adds this component to each marked ship as it
 * starts. Start builds his body from the player prefab, a float and a line, then LateUpdate keeps
 * them placed, posed and drawn each frame, while Hold pins the raft's position and heading on the
 * ZDO owner. Fish sales use three RPCs: the buyer's Ask sends Request, the owner reserves one fish
 * from the stock kept in the raft's ZDO and answers with Result, and the buyer pays and reports
 * back with Finish so the owner keeps the fish or puts it back. Rod and bait are sold by a local
 * inventory move that does not involve the owner, and the Harmony patches at the end route the
 * store, the trader interaction and the helm of marked ships to this class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ObriNia.Dungeons;
using Splatform;
using UnityEngine;
using UnityEngine.Rendering;

namespace ObriNia.Sea;

internal sealed class RowanFisher : MonoBehaviour
{
    /// <summary>
    /// ZDO keys on the raft: Mark set to 1 flags a Rowan raft for Is, and the anchor position and
    /// yaw saved at creation are what Hold pulls the raft back to.
    /// </summary>
    private const string Mark = "itsea_rowan";
    private const string AnchorKey = "itsea_rowan_anchor";
    private const string YawKey = "itsea_rowan_yaw";
    /// <summary>
    /// Every fish he sells is added at this quality, and Room looks for stacks of the same quality.
    /// </summary>
    private const int FishQuality = 4;
    private const int RodPrice = 550;
    private const int BaitPrice = 250;
    /// <summary>
    /// Each bait purchase gives a stack of 20 for BaitPrice, while fish and the rod come one at a
    /// time.
    /// </summary>
    private const int BaitStack = 20;
    /// <summary>
    /// InRange squares this into 36: a buyer must stand within 6 m of Rowan's body, and this is
    /// checked on the owner and again on the buyer.
    /// </summary>
    private const float TradeRange = 6f;
    /// <summary>
    /// RPC names registered in Start; Request and Finish are acted on only by the raft's owner, and
    /// Result is sent back to the one buyer.
    /// </summary>
    private const string Request = "itsea_Rowan_Request";
    private const string Result = "itsea_Rowan_Result";
    private const string Finish = "itsea_Rowan_Finish";
    private const string Hair = "Hair3";
    private const float CastDistance = 6f;
    private const float LineSag = 0.2f;
    /// <summary>
    /// The stock a fish has before its ZDO key is ever written; Release never puts a fish back
    /// above this.
    /// </summary>
    private const int InitialStock = 3;

    /// <summary>
    /// Parallel to Prices by index, and Offers puts these first in the same order, so a store index
    /// below FishIds.Length is also an index here: Fish5 costs 40, Fish2 30 and Fish1 50.
    /// </summary>
    private static readonly string[] FishIds = { "Fish5", "Fish2", "Fish1" };
    private static readonly int[] Prices = { 40, 30, 50 };
    /// <summary>
    /// Each bait item is paired with the progress key that unlocks it; an empty key means it is
    /// always offered.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] Baits =
    {
        new("FishingBait", ""), new("FishingBaitOcean", ""),
        new("FishingBaitForest", "defeated_gdking"), new("FishingBaitSwamp", "defeated_bonemass"),
        new("FishingBaitCave", "defeated_dragon"), new("FishingBaitPlains", "defeated_goblinking"),
        new("FishingBaitMistlands", "defeated_queen"), new("FishingBaitAshlands", "defeated_fader")
    };
    /// <summary>
    /// Helmet, chest and legs, in the order BuildMan equips them; Spawn and AnchorAt refuse to make
    /// a raft if any of them is missing.
    /// </summary>
    private static readonly string[] Clothes =
    {
        ObriNia.Dungeons.Host.ItemId("TDG_FisherHelmet"),
        ObriNia.Dungeons.Host.ItemId("TDG_FisherChest"),
        ObriNia.Dungeons.Host.ItemId("TDG_FisherLegs")
    };
    /// <summary>
    /// LateUpdate alternates these through phrase, which flips between 0 and 1.
    /// </summary>
    private static readonly string[] Lines =
    {
        ObriNia.Dungeons.Host.N("Good morning, nice day for fishing ain't it"), ObriNia.Dungeons.Host.N("He He")
    };
    private static readonly Vector3 Brown = new(0.32f, 0.2f, 0.1f);
    /// <summary>
    /// His standing point in the raft's local space; Facing turns him 90 degrees so he looks over
    /// the raft's side, towards the point FitsWater checks.
    /// </summary>
    private static readonly Vector3 DeckPost = new(-1.2f, 0.55f, -0.5f);
    private static readonly Quaternion Facing = Quaternion.Euler(0f, -90f, 0f);
    /// <summary>
    /// Reads the StoreGui's private m_trader, so the patches can tell whether the open store is
    /// Rowan's.
    /// </summary>
    private static readonly AccessTools.FieldRef<StoreGui, Trader> ActiveTrader =
        AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");
    /// <summary>
    /// Used only on the owner: each buyer's reserved sale, keyed by the sender's peer id.
    /// </summary>
    private readonly Dictionary<long, Reservation> reservations = new();
    /// <summary>
    /// Per fish, the time until which Availability greys it out after this client bought the last
    /// one.
    /// </summary>
    private readonly float[] showSoldOutUntil = new float[FishIds.Length];
    /// <summary>
    /// A scratch list for LateUpdate, because reservations cannot be removed while they are being
    /// enumerated.
    /// </summary>
    private readonly List<long> expired = new();
    /// <summary>
    /// Shared by every raft and read from the assembly by the first BuildMan that gets a clip.
    /// </summary>
    private static AudioClip voice;
    /// <summary>
    /// Seeded from the clock and incremented in Ask, so each purchase from this client carries a
    /// new ticket; pending uses 0 for none.
    /// </summary>
    private static long nextTicket = DateTime.UtcNow.Ticks;

    private ZNetView view;
    private Rigidbody body;
    private GameObject man;
    private Trader trader;
    private Animator animator;
    private AudioSource speech;
    private Transform rodTop, bobber;
    private LineRenderer line;
    private Vector3 post;
    /// <summary>
    /// The ticket of this client's open fish request, or 0 when there is none. While it is set, Ask
    /// refuses new purchases, Open keeps the offer list and Availability greys every item.
    /// </summary>
    private long pending;
    private int pendingFish, phrase;
    /// <summary>
    /// nextLine is when the next chat line may show, and deadline is when an unanswered request is
    /// given up.
    /// </summary>
    private float nextLine, deadline;

    private sealed class Reservation
    {
        // This exact sale is pending on the owner, independently of another buyer.
        internal long Ticket;
        /// <summary>
        /// Fish is an index into FishIds; Expires is 25 s after the reservation was made, when
        /// LateUpdate releases it back to stock.
        /// </summary>
        internal int Fish;
        internal float Expires;
    }
    /// <summary>
    /// True only for a ship whose valid ZDO carries Mark set to 1; a ship without a ZNetView, or
    /// with an invalid one, is not his.
    /// </summary>
    internal static bool Is(Ship ship)
    {
        if (ship == null) return false;
        ZNetView stranger = ship.GetComponent<ZNetView>();
        return stranger != null && stranger.IsValid() && stranger.GetZDO().GetInt(Mark) == 1;
    }
    /// <summary>
    /// Searches straight ahead of the player for water to anchor a raft on, and returns a message
    /// for the player in every case, success included.
    /// </summary>
    internal static string Spawn(Player player)
    {
        ZNetScene scene = ZNetScene.instance;
        GameObject raft = scene.GetPrefab("Raft");
        if (raft == null) return "The game has no Raft.";
        // Checked before the search, so no raft is made that could not stock his shop.
        if (FishIds.Any(id => scene.GetPrefab(id)?.GetComponent<ItemDrop>() == null))
            return "A fish of Rowan's shop is missing in the game.";
        string[] missing = Clothes.Where(id => ObjectDB.instance.GetItemPrefab(id) == null).ToArray();
        if (missing.Length > 0)
            return "The fisherman's clothes are missing (" + string.Join(", ", missing) + "): see the log.";
        // The look direction is flattened onto the ground; looking almost straight up or down
        // leaves nearly nothing, so world forward is used instead.
        Vector3 ahead = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
        if (ahead.sqrMagnitude < .1f) ahead = Vector3.forward;
        Quaternion facing = Quaternion.LookRotation(ahead);
        // Tries 5, 7 ... 23 m ahead, ten spots in all, and takes the first that passes.
        for (int d = 5; d <= 24; d += 2)
        {
            Vector3 spot = player.transform.position + ahead * d;
            // Sampled from a height of 30; a level below -100 is read as no water at this spot.
            float surface = Floating.GetLiquidLevel(new Vector3(spot.x, 30f, spot.z), 0f, LiquidType.Water);
            if (surface < -100f) continue;
            spot.y = surface;
            Quaternion turn = facing;
            // If the raft does not fit along the player's heading, the reverse heading is tried at
            // the same spot.
            if (!FitsWater(spot, turn))
            {
                turn = facing * Quaternion.Euler(0f, 180f, 0f);
                if (!FitsWater(spot, turn)) continue;
            }
            // A place the player may not use is not land to anchor on.
            if (!PrivateArea.CheckAccess(spot, 0f, false, false)) continue;
            // Dropped 0.4 m above the surface; the spot itself, without that lift, is saved as the
            // anchor.
            GameObject made = Instantiate(raft, spot + Vector3.up * .4f, turn);
            ZDO zdo = made.GetComponent<ZNetView>().GetZDO();
            zdo.Set(Mark, 1);
            zdo.Set(AnchorKey, spot);
            zdo.Set(YawKey, turn.eulerAngles.y);
            // The player is recorded as the raft's creator when the prefab has a Piece.
            if (made.TryGetComponent(out Piece created)) created.SetCreator(player.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            return "The raft is anchored. Go to Rowan and press E.";
        }
        return "No room for the raft: stand by the water and look towards open water.";
    }
    // No ground may come near the surface under a 3 by 3 grid around the raft,
    // and the water where Rowan casts must be open.
    private static bool FitsWater(Vector3 spot, Quaternion turn)
    {
        // Nine points, 2.1 m apart across the raft and 3.1 m along it. Each needs ground at least
        // 0.35 m below the surface, and a point with no ground height fails as well.
        for (int row = -1; row <= 1; row++)
            for (int side = -1; side <= 1; side++)
            {
                Vector3 point = spot + turn * new Vector3(side * 2.1f, 0f, row * 3.1f);
                if (!ZoneSystem.instance.GetGroundHeight(point, out float land) || land > spot.y - .35f) return false;
            }
        // The cast point: Facing turns (0, 0, 6) into (-6, 0, 0), so added to DeckPost it is local
        // (-7.2, 0.55, -0.5), and the ground there must lie at least 0.15 m below the surface.
        Vector3 walk = spot + turn * (DeckPost + Facing * new Vector3(0f, 0f, 6f));
        return ZoneSystem.instance.GetGroundHeight(walk, out float under) && under < spot.y - .15f;
    }
    // Anchors a raft at the spot unless one is already within 20 m; returns why it
    // could not, or null.
    internal static string AnchorAt(Vector3 spot, Quaternion turn)
    {
        // Distance is measured flat. Finding a marked raft closer than 20 m returns null just as
        // success does, so nothing is made.
        foreach (Ship ship in Ship.Instances)
        {
            if (ship == null || !Is(ship)) continue;
            Vector3 away = ship.transform.position - spot;
            away.y = 0f;
            if (away.magnitude < 20f) return null;
        }
        ZNetScene scene = ZNetScene.instance;
        GameObject raft = scene.GetPrefab("Raft");
        if (raft == null) return "no Raft in the game";
        if (FishIds.Any(id => scene.GetPrefab(id)?.GetComponent<ItemDrop>() == null))
            return "a fish of his shop is missing";
        if (Clothes.Any(id => ObjectDB.instance.GetItemPrefab(id) == null)) return "his clothes are missing";
        // Unlike Spawn, this tries no reverse heading, makes no access check and sets no creator:
        // the given turn must fit as it is.
        float surface = Floating.GetLiquidLevel(new Vector3(spot.x, 30f, spot.z), 0f, LiquidType.Water);
        if (surface < -100f) return "no water there";
        spot.y = surface;
        if (!FitsWater(spot, turn)) return "not enough water under the raft";
        GameObject made = Instantiate(raft, spot + Vector3.up * .4f, turn);
        ZDO zdo = made.GetComponent<ZNetView>().GetZDO();
        zdo.Set(Mark, 1);
        zdo.Set(AnchorKey, spot);
        zdo.Set(YawKey, turn.eulerAngles.y);
        return null;
    }
    private void Awake()
    {
        view = GetComponent<ZNetView>();
        body = GetComponent<Rigidbody>();
        // Hands the Is test to SeaStraumr and calls its Ensure as each raft wakes.
        SeaStraumr.Held = Is;
        SeaStraumr.Ensure();
    }
    private void Start()
    {
        // Without a valid view nothing is built, and LateUpdate then returns early because man is
        // null.
        if (view == null || !view.IsValid()) return;
        view.Register<long, int>(Request, OnRequest);
        view.Register<long, int, int>(Result, OnResult);
        view.Register<long, bool>(Finish, OnFinish);
        nextLine = UnityEngine.Time.time + UnityEngine.Random.Range(5f, 10f);
        // A failure while building is logged, not thrown. Whatever was built stays, and LateUpdate
        // and DrawLine check for the parts that are missing.
        try
        {
            post = DeckPoint();
            BuildMan();
            BuildLine();
        }
        catch (Exception stranger)
        {
            SeaLog.Error("Rowan could not be built: " + stranger);
        }
    }
    // Where on his deck he stands: just above the raft's own collider under that
    // spot; with no such floor, the fixed deck post.
    private Vector3 DeckPoint()
    {
        // Brings physics up to date with the raft's current transform, so the rays hit the hull
        // where it is now.
        Physics.SyncTransforms();
        Vector3 spot = transform.TransformPoint(DeckPost);
        // Rays start 3 m above the deck post and run 4 m down. Only hits on the raft's own
        // colliders no more than 0.26 m above the post count, and the highest of them is taken as
        // the floor.
        RaycastHit floor = Physics.RaycastAll(spot + Vector3.up * 3f, Vector3.down, 4f, ~0, QueryTriggerInteraction.Ignore)
            .Where(hit => hit.collider.transform.IsChildOf(transform) && hit.point.y < spot.y + .26f)
            .OrderByDescending(hit => hit.point.y).FirstOrDefault();
        // A default hit has no collider, which is how a missing floor shows up.
        if (floor.collider == null) return DeckPost;
        Vector3 point = DeckPost;
        // Only the height changes, to the floor's local y plus 2 cm; the post's x and z are kept.
        point.y = transform.InverseTransformPoint(floor.point).y + .02f;
        return point;
    }
    private void BuildMan()
    {
        // His model comes out of the player prefab, built inside an inactive holder
        // and placed before it leaves it.
        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        if (prefab == null) throw new InvalidOperationException("the game has no Player prefab");
        // Components on an inactive object do not Awake or get enabled, so the player's own
        // scripts never run on him.
        GameObject staging = new("TDG_RowanHolder");
        staging.SetActive(false);
        try
        {
            GameObject made = Instantiate(prefab, staging.transform, false);
            made.name = "Rowan";
            VisEquipment model = made.GetComponent<VisEquipment>();
            Transform visual = made.transform.Find("Visual");
            if (model == null || visual == null) throw new InvalidOperationException("the Player prefab has no body");
            // The player's own behaviours are stripped; only his VisEquipment stays.
            foreach (MonoBehaviour gone in Enumerable.Reverse(made.GetComponents<MonoBehaviour>()))
                if (gone != null && gone != model) DestroyImmediate(gone);
            foreach (MonoBehaviour gone in visual.GetComponents<MonoBehaviour>())
                if (gone != null) DestroyImmediate(gone);
            foreach (Rigidbody body in made.GetComponents<Rigidbody>()) DestroyImmediate(body);
            foreach (Collider collider in made.GetComponents<Collider>()) DestroyImmediate(collider);
            Transform dev = visual.Find("DevEffects");
            if (dev != null) DestroyImmediate(dev.gameObject);
            model.m_nViewOverride = view;
            model.m_playerComponent = null;
            model.m_isPlayer = true;
            model.m_randomModelIndex = false;
            model.m_hairPrefabCount = 0;
            model.m_beardPrefabCount = 0;
            // He sits on the piece layer with a kinematic body, so physics forces do not move him,
            // and a capsule 2 m tall and 0.35 m in radius whose centre is 1 m up.
            made.layer = LayerMask.NameToLayer("piece");
            made.AddComponent<Rigidbody>().isKinematic = true;
            CapsuleCollider hit = made.AddComponent<CapsuleCollider>();
            hit.center = new Vector3(0f, 1f, 0f);
            hit.height = 2f;
            hit.radius = .35f;
            // The Trader stays disabled; the Interaction patch takes over its Interact, and its
            // item list comes from Offers.
            trader = made.AddComponent<Trader>();
            trader.m_name = "Rowan";
            trader.m_hoverOffset = 1.05f;
            trader.enabled = false;
            trader.m_items = Offers();
            // RowanMan is how For finds this raft from the Trader.
            made.AddComponent<RowanMan>().Raft = this;
            speech = made.AddComponent<AudioSource>();
            speech.playOnAwake = false;
            speech.spatialBlend = 1f;
            speech.minDistance = 2f;
            speech.maxDistance = 16f;
            // He is placed while still in the holder, then unparented with his world pose kept.
            // Leaving the inactive holder is what activates him, after the player's scripts are
            // gone.
            Place(made.transform);
            made.transform.SetParent(null, true);
            man = made;
            // His colliders ignore the raft's, so the hull does not shove him about.
            foreach (Collider own in man.GetComponentsInChildren<Collider>(true))
                foreach (Collider hull in GetComponentsInChildren<Collider>(true))
                    if (!own.isTrigger && !hull.isTrigger) Physics.IgnoreCollision(own, hull, true);
            model.SetHairItem(Hair.GetStableHashCode());
            model.SetHairColor(Brown);
            model.SetHelmetItem(Clothes[0].GetStableHashCode());
            model.SetChestItem(Clothes[1].GetStableHashCode());
            model.SetLegItem(Clothes[2].GetStableHashCode());
            model.SetRightItem("FishingRod".GetStableHashCode(), 1);
            // Root motion and animation events are off, so the animator neither moves him nor
            // calls handlers on the stripped components.
            animator = man.transform.Find("Visual").GetComponent<Animator>();
            animator.fireEvents = false;
            animator.applyRootMotion = false;
            Pose();
            // The clip is static and is read only when no earlier raft already has one.
            voice = voice != null ? voice : ReadVoice();
        }
        finally
        {
            // Destroy takes effect at the end of the frame. By then he has left the holder; if
            // building threw before that, the half-built man goes with the holder.
            Destroy(staging);
        }
    }
    // The idle stance: on the ground and not moving.
    private void Pose()
    {
        // LateUpdate reapplies this every frame; statef and statei are set to the fixed value 9.
        animator.SetBool(ZSyncAnimation.GetHash("onGround"), true);
        animator.SetBool(ZSyncAnimation.GetHash("inWater"), false);
        animator.SetBool(ZSyncAnimation.GetHash("encumbered"), false);
        animator.SetFloat(ZSyncAnimation.GetHash("forward_speed"), 0f);
        animator.SetFloat(ZSyncAnimation.GetHash("sideway_speed"), 0f);
        animator.SetFloat(ZSyncAnimation.GetHash("turn_speed"), 0f);
        animator.SetFloat(ZSyncAnimation.GetHash("statef"), 9f);
        animator.SetInteger(ZSyncAnimation.GetHash("statei"), 9);
    }
    private void BuildLine()
    {
        // Copies of the game's fishing float and line, without their colliders and behaviours.
        GameObject template = ZNetScene.instance.GetPrefab("FishingRodFloat");
        // Throws if the prefab lacks either part, and Start logs that.
        Transform floatModel = template != null ? template.transform.Find("default") : null;
        Transform lineModel = template != null ? template.transform.Find("RodLine") : null;
        if (floatModel == null || lineModel == null) throw new InvalidOperationException("the game's fishing float is not as expected");
        bobber = Instantiate(floatModel.gameObject).transform;
        bobber.name = "Rowan float";
        // The copy takes the world scale that the float model has inside its prefab.
        bobber.localScale = floatModel.lossyScale;
        foreach (Collider collider in bobber.GetComponentsInChildren<Collider>(true)) Destroy(collider);
        GameObject holder = new("TDG_RowanLineHolder");
        holder.SetActive(false);
        // Made under an inactive holder, so its behaviours are destroyed before they can start.
        GameObject made = Instantiate(lineModel.gameObject, holder.transform, false);
        foreach (MonoBehaviour component in made.GetComponents<MonoBehaviour>()) DestroyImmediate(component);
        made.name = "Rowan fishing line";
        line = made.GetComponent<LineRenderer>();
        // It uses at least 9 world-space points, which DrawLine recomputes each frame.
        line.useWorldSpace = true;
        line.positionCount = Mathf.Max(9, line.positionCount);
        // Its world pose does not matter because the points are in world space; the line stays
        // hidden until DrawLine finds the rod tip.
        made.transform.SetParent(null, false);
        line.enabled = false;
        Destroy(holder);
    }
    private List<Trader.TradeItem> Offers()
    {
        // Order matters: fish come first in FishIds order, then the rod, then the unlocked baits.
        // Ask and Availability treat an index below FishIds.Length as a fish.
        var offers = new List<Trader.TradeItem>(FishIds.Length + 1 + Baits.Length);
        for (int i = 0; i < FishIds.Length; i++) AddOffer(offers, FishIds[i], 1, Prices[i]);
        AddOffer(offers, "FishingRod", 1, RodPrice);
        // A bait is offered once its boss has been defeated.
        foreach (KeyValuePair<string, string> trap in Baits)
            if (trap.Value.Length == 0 || SeaProgress.Has(trap.Value)) AddOffer(offers, trap.Key, BaitStack, BaitPrice);
        return offers;
    }
    private static void AddOffer(List<Trader.TradeItem> list, string id, int stack, int price)
    {
        // An item missing from the game is logged and left out instead of failing the list.
        ItemDrop item = ZNetScene.instance.GetPrefab(id)?.GetComponent<ItemDrop>();
        if (item == null) { SeaLog.Warn("Rowan: the game has no " + id + ": it is not offered."); return; }
        list.Add(new Trader.TradeItem { m_prefab = item, m_stack = stack, m_price = price, m_name = "", m_tooltip = "" });
    }
    // Gear is stock-free: it is bought with a local inventory move.
    private void BuyGear(Trader.TradeItem offer, Player player)
    {
        // Coins are checked, room is checked and the item is added before any coin is removed, so
        // a failed add costs nothing. The item keeps the prefab's quality and variant.
        string coin = ZNetScene.instance.GetPrefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        Inventory inventory = player.GetInventory();
        ItemDrop valuable = offer.m_prefab;
        if (!InRange(ZNet.GetUID()) || inventory.CountItems(coin) < offer.m_price
            || !inventory.CanAddItem(valuable.gameObject, offer.m_stack)
            || inventory.AddItem(valuable.name, offer.m_stack, valuable.m_itemData.m_quality, valuable.m_itemData.m_variant, 0L, "", inventory.ItemCheated(coin)) == null)
        { player.Message(MessageHud.MessageType.Center, ObriNia.Dungeons.Host.T("Not enough coins or room in your inventory.")); return; }
        inventory.RemoveItem(coin, offer.m_price);
        player.ShowPickupMessage(valuable.m_itemData, offer.m_stack);
    }
    // Stands him on his deck point, turned with the raft.
    private void Place(Transform who)
    {
        // Only the raft's yaw turns him, so he stays upright while the raft pitches and rolls; his
        // position still follows the tilt through TransformPoint.
        who.position = transform.TransformPoint(post);
        who.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f) * Facing;
    }
    private void Hold()
    {
        if (view == null || !view.IsValid() || !view.IsOwner() || body == null) return;
        ZDO zdo = view.GetZDO();
        // With no saved anchor, the current position is the default, so the raft stays where it
        // is.
        Vector3 anchor = zdo.GetVec3(AnchorKey, body.position);
        Vector3 at = body.position;
        // x and z are pinned to the anchor and horizontal velocity is cleared, while y and
        // vertical velocity stay free so the raft still rides the water.
        at.x = anchor.x;
        at.z = anchor.z;
        body.position = at;
        Vector3 falling = body.linearVelocity;
        body.linearVelocity = new Vector3(0f, falling.y, 0f);
        // The shortest signed turn back to the saved yaw: at 95 now with 90 saved, DeltaAngle
        // gives -5 and the body turns 5 degrees back. Differences of up to 0.01 are ignored.
        float yaw = Mathf.DeltaAngle(body.rotation.eulerAngles.y, zdo.GetFloat(YawKey, body.rotation.eulerAngles.y));
        if (Mathf.Abs(yaw) > .01f) body.rotation = Quaternion.AngleAxis(yaw, Vector3.up) * body.rotation;
        Vector3 spin = body.angularVelocity;
        // A wave nudges the raft's roll into her yaw; only the heading is his to keep.
        body.angularVelocity = new Vector3(spin.x, 0f, spin.z);
    }
    private void LateUpdate()
    {
        if (man == null || view == null || !view.IsValid()) return;
        // He is a separate, unparented object, so his pose is copied from the raft every frame.
        Place(man.transform);
        Pose();
        DrawLine();
        Player player = Player.m_localPlayer;
        if (UnityEngine.Time.time >= nextLine)
        {
            nextLine = UnityEngine.Time.time + UnityEngine.Random.Range(5f, 10f);
            // A line shows only when the local player is within 14 m. A skipped line still waits
            // the next 5 to 10 s, and phrase flips only when a line is shown.
            if (player != null && (player.transform.position - man.transform.position).sqrMagnitude <= 14f * 14f && Chat.instance != null)
            { Chat.instance.SetNpcText(man, Vector3.up * 2.1f, 18f, 3.2f, "", ObriNia.Dungeons.Host.T(Lines[phrase]), false); phrase = 1 - phrase; }
        }
        // After 12 s a late Result carries a ticket that no longer matches pending and is ignored,
        // so no Finish is sent; the owner's reservation expires after its 25 s and the fish goes
        // back to stock.
        if (pending != 0 && UnityEngine.Time.time >= deadline)
        {
            // No answer in time: the request is given up here; the owner's
            // reservation expires on its own.
            pending = 0;
            if (player != null) player.Message(MessageHud.MessageType.Center, ObriNia.Dungeons.Host.T("Rowan: the purchase was not confirmed."));
        }
        // Expiry runs only on the owner, which alone holds reservations, and an expired one is
        // released as unsold.
        if (!view.IsOwner() || reservations.Count == 0) return;
        // Keys are gathered first because Release removes entries from the dictionary being
        // enumerated.
        expired.Clear();
        foreach (KeyValuePair<long, Reservation> hold in reservations)
            if (UnityEngine.Time.time >= hold.Value.Expires) expired.Add(hold.Key);
        foreach (long peer in expired) Release(peer, false);
    }
    private void DrawLine()
    {
        if (line == null || bobber == null) return;
        // The float rests on the water surface at the end of his cast.
        Vector3 cast = man.transform.position + man.transform.forward * CastDistance;
        // With no water found, the float keeps the cast point's height, which is level with his
        // feet because his forward is horizontal.
        float level = Floating.GetLiquidLevel(new Vector3(cast.x, 30f, cast.z), 1f, LiquidType.Water);
        if (level > -100f) cast.y = level;
        bobber.position = cast;
        // The rod tip is searched for until it is found and then cached; with no tip the line is
        // hidden.
        if (rodTop == null) rodTop = Utils.FindChild(man.transform, "_RodTop", Utils.IterativeSearchType.DepthFirst);
        line.enabled = rodTop != null;
        if (rodTop == null) return;
        Vector3 from = rodTop.position;
        for (int i = 0; i < line.positionCount; i++)
        {
            // t runs from 0 to 1 along the line, and each point drops by 0.2 times sin(pi t): no
            // sag at the rod or the float, 0.2 m in the middle. With 9 points, i = 4 gives t = 0.5
            // and the full sag.
            float t = i / (line.positionCount - 1f);
            line.SetPosition(i, Vector3.Lerp(from, cast, t) - Vector3.up * (LineSag * Mathf.Sin(Mathf.PI * t)));
        }
    }
    private void OnDestroy()
    {
        // Rowan, the float and the line are not children of the raft, so they are destroyed here
        // along with it.
        if (man != null) Destroy(man);
        if (bobber != null) Destroy(bobber.gameObject);
        if (line != null) Destroy(line.gameObject);
    }
    private void Open()
    {
        // His greeting plays as the store opens.
        if (voice != null && speech != null)
        {
            speech.Stop();
            speech.PlayOneShot(voice);
        }
        // The offers are refreshed unless a purchase is still pending.
        if (pending == 0) trader.m_items = Offers();
        StoreGui.instance?.Show(trader);
    }
    /// <summary>
    /// Read from the raft's ZDO, so clients see the owner's count; a fish whose key was never set
    /// has 3.
    /// </summary>
    private int Stock(int index) { return view.GetZDO().GetInt(StockKey(index), InitialStock); }
    private static string StockKey(int index) { return "tdg_rowan_stock_" + FishIds[index]; }
    // Room for one more fish of his quality.
    private static bool Room(Inventory inventory, ItemDrop.ItemData fish)
    {
        // Either an empty slot, or a stack of the same item at FishQuality and the current world
        // level that is below its max stack; stacks of other qualities do not count.
        return inventory.HaveEmptySlot() || inventory.GetAllItems().Any(item => item.m_shared.m_name == fish.m_shared.m_name
            && item.m_quality == FishQuality && item.m_worldLevel == Game.m_worldLevel && item.m_stack < item.m_shared.m_maxStackSize);
    }
    private void Ask(Trader.TradeItem offer)
    {
        // The offer's place in the current list decides its kind: below FishIds.Length it is a
        // fish that needs the owner, otherwise it is gear bought at once.
        int index = trader.m_items.IndexOf(offer);
        Player player = Player.m_localPlayer;
        if (index < 0 || pending != 0 || player == null || !view.IsValid()) return;
        if (index >= FishIds.Length) { BuyGear(offer, player); return; }
        // These local checks only spare a round trip. The owner checks stock and range again, and
        // OnResult checks coins and room again.
        if (Stock(index) <= 0) { player.Message(MessageHud.MessageType.Center, ObriNia.Dungeons.Host.T("Rowan: this fish is sold out.")); return; }
        ItemDrop coin = ZNetScene.instance.GetPrefab("Coins").GetComponent<ItemDrop>();
        Inventory inventory = player.GetInventory();
        if (inventory.CountItems(coin.m_itemData.m_shared.m_name) < Prices[index] || !Room(inventory, offer.m_prefab.m_itemData))
        { player.Message(MessageHud.MessageType.Center, ObriNia.Dungeons.Host.T("Not enough coins or room in your inventory.")); return; }
        // OnResult acts only if the Result's index matches pendingFish and its ticket matches
        // pending.
        pendingFish = index;
        deadline = UnityEngine.Time.time + 12f;
        pending = ++nextTicket;
        view.InvokeRPC(Request, pending, index);
    }
    private bool InRange(long sender)
    {
        // Without Rowan's body no one is in range, so nothing can be sold.
        if (man == null) return false;
        Vector3 at;
        // The local player's own position is used when the sender is this client, including an
        // owner buying from itself.
        if (sender == ZNet.GetUID() && Player.m_localPlayer != null) at = Player.m_localPlayer.transform.position;
        else
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            ZDO hero = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            // Another peer's position comes from its character's ZDO, or else from
            // the player object it owns.
            if (hero != null) at = hero.GetPosition();
            else
            {
                // Matches the player whose ZDO the sender owns; if none is found, the sender
                // counts as out of range.
                Player player = Player.GetAllPlayers().Find(p => { ZNetView view = p.GetComponent<ZNetView>(); return view != null && view.IsValid() && view.GetZDO().GetOwner() == sender; });
                if (player == null) return false;
                at = player.transform.position;
            }
        }
        return (at - man.transform.position).sqrMagnitude <= TradeRange * TradeRange;
    }
    private void OnRequest(long sender, long ticket, int index)
    {
        // Only the owner decides. An index that is not a fish is dropped without an answer, so the
        // buyer waits out its 12 s deadline.
        if (!view.IsOwner() || index < 0 || index >= FishIds.Length) return;
        // One open reservation per buyer.
        if (reservations.ContainsKey(sender) || !InRange(sender) || Stock(index) <= 0)
        {
            // A refusal sends -1 as the remaining count, which OnResult reports as not buyable.
            view.InvokeRPC(sender, Result, ticket, index, -1);
            return;
        }
        // The fish leaves stock at once: with 3 left, the ZDO gets 2 and the buyer hears 2. The
        // reservation holds it for 25 s unless Finish arrives first.
        int left = Stock(index) - 1;
        view.GetZDO().Set(StockKey(index), left);
        reservations.Add(sender, new Reservation { Fish = index, Ticket = ticket, Expires = UnityEngine.Time.time + 25f });
        view.InvokeRPC(sender, Result, ticket, index, left);
    }
    private void OnResult(long sender, long ticket, int index, int remaining)
    {
        // Only the current owner's answer to this client's pending ticket and fish is taken. Any
        // other answer is ignored, and pending stays set.
        if (sender != view.GetZDO().GetOwner() || ticket != pending || pendingFish != index) return;
        pending = 0;
        Player player = Player.m_localPlayer;
        if (remaining < 0)
        {
            if (player != null) player.Message(MessageHud.MessageType.Center, ObriNia.Dungeons.Host.T("Rowan: that cannot be bought now."));
            return;
        }
        // Every outcome after a reservation is reported back, so the owner can
        // return the fish to stock when the sale fails here.
        bool bought = false;
        // Coins and room are checked again because they may have changed while the request
        // travelled, and the item is added before coins are taken.
        if (player != null && InRange(ZNet.GetUID()))
        {
            Trader.TradeItem offer = trader.m_items[index];
            ItemDrop.ItemData fish = offer.m_prefab.m_itemData;
            ItemDrop coin = ZNetScene.instance.GetPrefab("Coins").GetComponent<ItemDrop>();
            string coinsName = coin.m_itemData.m_shared.m_name;
            Inventory inventory = player.GetInventory();
            if (inventory.CountItems(coinsName) >= Prices[index]
                && Room(inventory, fish)
                && inventory.AddItem(offer.m_prefab.name, 1, FishQuality, fish.m_variant, 0L, "", inventory.ItemCheated(coinsName)) != null)
            {
                inventory.RemoveItem(coinsName, Prices[index]);
                bought = true;
                // After the last fish it stays greyed for 2 s, even if the stock read on this
                // client still shows an old count.
                if (remaining == 0) showSoldOutUntil[index] = UnityEngine.Time.time + 2f;
                player.ShowPickupMessage(fish, 1);
                player.Message(MessageHud.MessageType.TopLeft, ObriNia.Dungeons.Host.F("Rowan: {0} left.", remaining));
            }
        }
        // Sent whether or not the purchase went through, so the owner either keeps the fish out of
        // stock or puts it back.
        view.InvokeRPC(Finish, ticket, bought);
        if (!bought && player != null) player.Message(MessageHud.MessageType.Center, ObriNia.Dungeons.Host.T("Purchase cancelled: check your coins and room."));
    }
    private void OnFinish(long sender, long ticket, bool bought)
    {
        // Only this sender's reservation with the same ticket is released. A Finish that arrives
        // after expiry finds nothing and is ignored.
        if (!view.IsOwner() || !reservations.TryGetValue(sender, out Reservation hold) || hold.Ticket != ticket) return;
        Release(sender, bought);
    }
    private void Release(long sender, bool bought)
    {
        // Expects the sender to have a reservation; both callers check that first.
        Reservation hold = reservations[sender];
        reservations.Remove(sender);
        // An unsold fish goes back to stock, never above 3: with 2 left, the stock returns to 3.
        if (!bought) view.GetZDO().Set(StockKey(hold.Fish), Mathf.Min(InitialStock, Stock(hold.Fish) + 1));
    }
    private static AudioClip ReadVoice()
    {
        // Without a graphics device no clip is made, and Open then plays nothing.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
        Assembly self = typeof(RowanFisher).Assembly;
        using Stream source = self.GetManifestResourceStream("ImmersiveTrader.Dungeons.assets.rowan_morning.pcm")
            ?? throw new FileNotFoundException("Rowan's voice is missing", "rowan_morning.pcm");
        using BinaryReader audio = new(source);
        // The stream holds a four-character tag, then three 32-bit ints for sample rate, channel
        // count and frame count, then interleaved 16-bit samples.
        if (new string(audio.ReadChars(4)) != "RWA1") throw new InvalidDataException("Rowan audio.");
        int rate = audio.ReadInt32(), channels = audio.ReadInt32(), frames = audio.ReadInt32();
        float[] samples = new float[frames * channels];
        // Each 16-bit sample is divided by 32768, so -32768..32767 maps onto -1 up to just under
        // 1.
        for (int i = 0; i < samples.Length; i++) samples[i] = audio.ReadInt16() / 32768f;
        AudioClip clip = AudioClip.Create("Rowan morning", frames, channels, rate, false);
        if (!clip.SetData(samples, 0)) throw new InvalidDataException("Rowan's voice could not be prepared.");
        return clip;
    }
    private static RowanFisher For(Trader trader)
    {
        // Other traders have no RowanMan, so For returns null and every patch leaves them to the
        // game.
        RowanMan man = trader == null ? null : trader.GetComponent<RowanMan>();
        return man != null ? man.Raft : null;
    }
    internal static class Patches
    {
        /// <summary>
        /// The eight patch classes below, listed for patching.
        /// </summary>
        internal static Type[] All => new[] { typeof(ShipStart), typeof(ShipHold), typeof(NoHelm), typeof(NoHelmHover), typeof(Interaction), typeof(Buy), typeof(Availability), typeof(NoSelling) };
    }
    [HarmonyPatch(typeof(Ship), "Start")]
    internal static class ShipStart { private static void Postfix(Ship __instance) { if (Is(__instance) && __instance.GetComponent<RowanFisher>() == null) __instance.gameObject.AddComponent<RowanFisher>(); } }
    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    internal static class ShipHold { private static void Postfix(Ship __instance) { RowanFisher raft = __instance.GetComponent<RowanFisher>(); if (raft != null) raft.Hold(); } }
    // Rowan's raft has no usable helm.
    [HarmonyPatch(typeof(ShipControlls), "Interact")]
    internal static class NoHelm { private static bool Prefix(ShipControlls __instance, ref bool __result) { if (!Is(__instance.m_ship)) return true; __result = false; return false; } }
    [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
    internal static class NoHelmHover { private static bool Prefix(ShipControlls __instance, ref string __result) { if (!Is(__instance.m_ship)) return true; __result = ""; return false; } }
    [HarmonyPatch(typeof(Trader), "Interact")]
    internal static class Interaction { private static bool Prefix(Trader __instance, Humanoid character, bool hold, ref bool __result) { RowanFisher raft = For(__instance); if (raft == null) return true; if (!hold && character == Player.m_localPlayer) raft.Open(); __result = false; return false; } }
    [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
    internal static class Buy { private static bool Prefix(StoreGui __instance, Trader.TradeItem ___m_selectedItem) { RowanFisher raft = For(ActiveTrader(__instance)); if (raft == null) return true; if (___m_selectedItem != null) raft.Ask(___m_selectedItem); return false; } }
    [HarmonyPatch(typeof(StoreGui), "CanAfford")]
    internal static class Availability
    {
        /// <summary>
        /// Marks an offer unaffordable while a fish request is pending, or marks a fish that is out
        /// of stock or just sold out; a true result from the game can only be lowered here.
        /// </summary>
        private static void Postfix(StoreGui __instance, Trader.TradeItem item, ref bool __result) { RowanFisher raft = For(ActiveTrader(__instance)); if (raft == null || item == null || !raft.view.IsValid()) return; int index = raft.trader.m_items.IndexOf(item); if (index >= 0 && (raft.pending != 0 || (index < FishIds.Length && (raft.Stock(index) <= 0 || UnityEngine.Time.time < raft.showSoldOutUntil[index])))) __result = false; }
    }
    [HarmonyPatch(typeof(StoreGui), "GetSellableItem")]
    internal static class NoSelling { private static bool Prefix(StoreGui __instance, ref ItemDrop.ItemData __result) { if (For(ActiveTrader(__instance)) == null) return true; __result = null; return false; } }
}
