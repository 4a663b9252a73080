using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using static ObriNia.Dungeons.Host;
using UnityEngine;

namespace ObriNia.Pack;

public sealed class PackBeast : MonoBehaviour
{
  internal const string ExpireKey = "td_juki_expire";
  internal const string IdKey     = "td_juki_id";

  // The owner's player id.
  internal const string OwnerKey = "td_juki_owner";

  // The bearer's cargo, kept on its own so a level widget can read it without
  // holding the bag across the network.
  internal const string CargoKey = "td_juki_cargo";

  // Until this tick the bearer flees.
  internal const string PanicKey = "td_juki_panic";
  internal const string GraveKey = "td_juki_grave";

  // Set for a short while after anything hurts the bearer; the timer runs out
  // on its own.
  internal const string HurtKey = "td_juki_hurt";

  // Held for three seconds while the bearer is being taken back. A hurt
  // bearer stays.
  internal const string LeaveKey = "td_juki_leave";

  public string Variant;
  public Container Eq;

  internal static string DeadKey(long id) => "td_juki_dead_" + ((ulong) id).ToString("x");

  internal bool Running => fleeing || returning;
  internal ZNetView View => nview;
  internal Character Body => character;
  internal PackKind Kind => kind;
  internal long Id => nview != null && nview.IsValid() ? nview.GetZDO().GetLong(IdKey, 0) : 0;

  internal Collider[] Colliders => colliders;

  internal void Refresh()
  {
    colliders = GetComponentsInChildren<Collider>();
  }

  internal bool Panicking =>
    nview != null && nview.IsValid() && ZNet.instance != null &&
    nview.GetZDO().GetLong(PanicKey, 0) > ZNet.instance.GetTime().Ticks;

  internal bool Ridden => tame != null && tame.HaveRider();

  /// <summary>
  /// Only an unhurt, calm, unridden, closed beast with empty bags may be put away.
  /// </summary>
  internal bool Storable => !Wounded && !Panicking && !Ridden && !Held && Cargo == 0;

  internal float HealthNow => character != null ? character.GetHealth() : 0f;

  // Seconds of life left.
  internal double LifeLeft => Left();

  internal bool Wounded =>
    nview != null && nview.IsValid() && ZNet.instance != null &&
    nview.GetZDO().GetLong(HurtKey, 0) > ZNet.instance.GetTime().Ticks;

  // How much is in the bags, posted up so other players can see it without
  // opening the bag themselves.
  internal int Cargo => nview != null && nview.IsValid() ? nview.GetZDO().GetInt(CargoKey, 0) : 0;

  internal bool Leaving =>
    nview != null && nview.IsValid() && ZNet.instance != null &&
    nview.GetZDO().GetLong(LeaveKey, 0) > ZNet.instance.GetTime().Ticks;

  internal bool Standing =>
    nview != null && nview.IsValid() && !Ridden && !Running &&
    nview.GetZDO().GetBool(ZDOVars.s_patrol, false) &&
    string.IsNullOrEmpty(nview.GetZDO().GetString(ZDOVars.s_follow, "")) &&
    ai.GetFollowTarget() == null;

  // Once it is close stop walking, otherwise it keeps shuffling inside reach.
  // Back off past the rim before going again.
  internal bool CloseEnough()
  {
    GameObject follow = ai.GetFollowTarget();
    if (kind == null || kind.FollowStop <= 0f || follow == null || Ridden || Running)
    {
      close = false;
      return false;
    }
    float d = DistanceTo(follow.transform.position);
    // The gap between 1 m past FollowStop and FollowStop keeps the last state, so with FollowStop
    // 3 it halts at 3 m and walks again only past 4 m.
    if (d <= kind.FollowStop) close = true;
    else if (d > kind.FollowStop + 1.0f) close = false;
    return close;
  }

  internal void Stand(float dt)
  {
    if (!leaving && character is Humanoid h) Graze(ai, h, dt);
    ai.StopMoving();
  }

  /// <summary>
  /// On other clients the container's own flag is not reliable, so the synced in-use value counts
  /// there, but not on the owner.
  /// </summary>
  internal bool Held =>
    Eq != null && nview != null && nview.IsValid() &&
    (Eq.IsInUse() || nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 && !nview.IsOwner());

  private ZNetView   nview;
  private Character  character;
  private Tameable   tame;
  private MonsterAI  ai;
  private Collider[] colliders;
  private PackKind   kind;
  private float      lifeCheck;
  private float      cartCheck;
  private bool       dead;
  internal PackCart  Cart;
  private bool       close;

  // ----- fleeing: hit, it heads away on its own for a while, then comes back.
  private bool    fleeing, returning;
  private float   fleeUntil, returnUntil;
  private float   retarget;

  // ----- being taken back: it stops and waits a moment first. Bags holding
  // anything keep it here, and anything hurting it while it waits leaves it
  // standing where it is.
  private bool    leaving;
  private float   leaveAt;
  private long    leaveAsker;
  private Vector3 start, threatAt, target;
  private Character threat;
  private float   sampled, detourUntil;
  private Vector3 sample;
  private float   side = 1f;

  internal static readonly List<PackBeast> All = new();

  private static readonly Func<BaseAI, float, Vector3, float, bool, bool> Walk                                      = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(AccessTools.Method(typeof(BaseAI), "MoveTo"), null, true);
  private static readonly Func<MonsterAI, Humanoid, float, bool>          Graze = AccessTools.MethodDelegate<Func<MonsterAI, Humanoid, float, bool>>(AccessTools.Method(typeof(MonsterAI), "UpdateConsumeItem"), null, true);

  internal static PackBeast Find(long id)
  {
    foreach (var b in All) if (b != null && b.Id == id && id != 0) return b;
    return null;
  }

  private void Awake()
  {
    nview = GetComponent<ZNetView>();
    character = GetComponent<Character>();
    tame = GetComponent<Tameable>();
    ai = GetComponent<MonsterAI>();
    kind = PackKind.Find(Variant);
  }

  internal void Born(long id, Player summoner, double life, float health)
  {
    long oa = summoner.GetPlayerID();
    var zdo1 = nview.GetZDO();
    zdo1.Set(IdKey, id);
    zdo1.Set(OwnerKey, oa);
    zdo1.Set(ExpireKey, ZNet.instance.GetTime().AddSeconds(life).Ticks);
    character.SetHealth(health);
    cartCheck = 10.0f;
    // Followed from the start, before anything syncs down.
    ai.SetFollowTarget(summoner.gameObject);
    zdo1.Set(ZDOVars.s_follow, summoner.GetPlayerName());
    zdo1.Set(ZDOVars.s_patrol, false);
  }

  private void Start()
  {
    if (kind == null || nview == null || !nview.IsValid()) { enabled = false; return; }
    All.Add(this);
    colliders = GetComponentsInChildren<Collider>();
    if (Eq != null) PackStore.Register(Eq.GetInventory(), kind.Capacity);
    character.m_onDeath += OnDeath;
    character.m_onDamaged += OnWound;
    // Feeding lengthens its life.
    if (ai != null) ai.m_onConsumedItem += OnFood;

    // This runs on every client; only the owner sets up the ZDO.
    if (!nview.IsOwner()) return;
    var zdo = nview.GetZDO();
    // An id of 0 means none; Find never matches 0.
    if (zdo.GetLong(IdKey, 0) == 0)
      zdo.Set(IdKey, ((long) Guid.NewGuid().GetHashCode() << 32) | (uint) Guid.NewGuid().GetHashCode());
    // A zero expiry means it was not made through Born, so it gets seven game days of life.
    if (zdo.GetLong(ExpireKey, 0) == 0)
    {
      zdo.Set(ExpireKey, ZNet.instance.GetTime().AddSeconds(Day() * 7).Ticks);
      cartCheck = 10.0f;
    }
    if (kind.Saddle && !zdo.GetBool(ZDOVars.s_haveSaddleHash, false))
    {
      zdo.Set(ZDOVars.s_haveSaddleHash, true);
      nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
    }
  }

  private void OnDestroy() => All.Remove(this);

  private void OnWound(float damage, Character attacker)
  {
    if (dead || damage <= 0 || !nview.IsValid() || !nview.IsOwner()) return;
    nview.GetZDO().Set(HurtKey, ZNet.instance.GetTime().AddSeconds(45).Ticks);
    // Being hurt while leaving stops it where it is rather than walking off
    // into whatever did the hurting.
    if (leaving) StayAfterAll(null);
  }

  /// <summary>
  /// A fixed mask keeps the leave effect's token distinct from the beast's own id.
  /// </summary>
  private long LeaveToken => Id ^ 1247103817L;

  // A null reason means it was hurt; otherwise the asker is told why.
  private void StayAfterAll(string why)
  {
    leaving = false;
    nview.GetZDO().Set(LeaveKey, 0L);
    PackNet.Show(LeaveToken, kind.Key, transform.position, 0, false);
    if (why != null) PackNet.Reply(leaveAsker, "no", Id, 0, 0, why);
    Log("not taken back after all" + (why != null ? ": " + why : " (hurt)"));
  }

  private void LeaveStep()
  {
    // Mounting during the wait cancels the leave.
    if (Ridden) { StayAfterAll("$td_juki_dismount"); return; }
    // leaveAt is 2 s after the order while the posted LeaveKey runs 3 s, so other clients still
    // see it leaving until it is gone.
    if (Time.time < leaveAt) return;
    // Cargo is read again right before leaving so an item put in during the wait keeps it here.
    if (Eq != null && Eq.GetInventory() != null) NoteCargo();
    if (Cargo > 0) { StayAfterAll("$td_juki_emptyfirst"); return; }
    if (Held) { StayAfterAll("$td_juki_bagsopen"); return; }
    long id = Id;
    var left = character.GetHealth();
    double life = Left();
    Log("taken back, " + left.ToString("0") + " hp, " + Remaining());
    RemoveCarts();
    // Set before the destroy so OnDeath and Update do nothing more for it.
    dead = true;
    PackNet.Reply(leaveAsker, "back", id, left, life, "");
    ZNetScene.instance.Destroy(gameObject);
  }

  internal static double Day()
  {
    return EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800.0;
  }

  private double Left()
  {
    return (new DateTime(nview.GetZDO().GetLong(ExpireKey, 0)) - ZNet.instance.GetTime()).TotalSeconds;
  }

  internal string Remaining()
  {
    var days = System.Math.Max(0.0, Left()) / Day();
    int whole = (int) days;
    return whole + " d " + ((days - whole) * 24).ToString("0.0") + " h of life left";
  }

  // When the life runs out, in ticks; zero while there is no beast.
  internal long Expires =>
    nview != null && nview.IsValid() ? nview.GetZDO().GetLong(ExpireKey, 0) : 0;

  // A length of life as days and hours.
  internal static string LifeText(double seconds)
  {
    var days = System.Math.Max(0.0, seconds) / Day();

    // The small offsets keep rounding from dropping a day or an hour.
    int whole = (int) (days + 0.000001);
    return PackText.T("$td_juki_life", whole, (int)System.Math.Max(0.0, (days - whole) * 24 + 0.0001));
  }

  // The same time as a line of it, and empty once the beast is gone.
  internal string LifeLine =>
    nview != null && nview.IsValid() && ZNet.instance != null ? LifeText(Left()) : "";

  private void Log(string text)
  {
    ObriNia.Dungeons.Host.Log.LogInfo("[juki] " + kind.Prefab + " " + (Id & 0xffff).ToString("x4") + ": " + text);
  }

  private void OnFood(ItemDrop item)
  {
    if (!nview.IsValid() || !nview.IsOwner()) return;
    var now = ZNet.instance.GetTime();
    var zdo = nview.GetZDO();

    DateTime at = new DateTime(zdo.GetLong(ExpireKey, 0));
    // Food eaten after its life ran out counts from now, not from the lapsed time, so each meal
    // always adds half a day.
    if (at < now) at = now;
    zdo.Set(ExpireKey, at.AddSeconds(Day() * 0.5).Ticks);
    Log("ate " + (item != null ? item.name.Replace("(Clone)", "") : "?") + ", " + Remaining());
  }

  private void Update()
  {
    if (nview == null || !nview.IsValid() || !nview.IsOwner() || ZNet.instance == null || dead) return;

    // LeaveStep can destroy the object, so nothing after it may run once it has.
    if (leaving) { LeaveStep(); if (dead) return; }

    // Posted up so other players can see whether the bags are empty.
    if (Eq != null && Eq.GetInventory() != null && Time.frameCount % 15 == 0) NoteCargo();

    lifeCheck += Time.deltaTime;
    if (lifeCheck >= 1.0f)
    {
      lifeCheck = 0;
      // Starved: dies.
      if (Left() <= 0 && !character.IsDead())
      {
        Log("starved: dies");
        // Health 0 leads to OnDeath, which drops the bags.
        character.SetHealth(0);
        return;
      }

      // Following again ends the wait at the grave.
      if (nview.GetZDO().GetBool(GraveKey, false) && ai.GetFollowTarget() != null)
        nview.GetZDO().Set(GraveKey, false);
    }

    if (kind.Cart) KeepCart();
  }

  private void NoteCargo()
  {
    int n = Eq.GetInventory().NrOfItems();
    if (nview.GetZDO().GetInt(CargoKey, 0) != n) nview.GetZDO().Set(CargoKey, n);
  }

  private void KeepCart()
  {
    long id = Id;
    if (Cart == null || Cart.Id != id)
    {
      Cart = null;
      foreach (var c in PackCart.All) if (c != null && c.Id == id) { Cart = c; break; }
    }
    if (Cart != null)
    {
      // More than one means a copy slipped in.
      for (int i = PackCart.All.Count - 1; i >= 0; i--)
      {
        var c = PackCart.All[i];
        if (c != null && c != Cart && c.Id == id) c.Remove();
      }
      Cart.Claim();
      cartCheck = 0.0f;
      return;
    }

    // None found: a new one is made after a while.
    cartCheck += Time.deltaTime;
    // A missing cart is replaced only after 10 s, which gives an existing one time to load and be
    // found; Born and Start preset the timer to 10 so a new beast gets one at once.
    if (cartCheck < 10.0f) return;
    cartCheck = 0.0f;
    Cart = PackCart.Spawn(this);
  }

  private void RemoveCarts()
  {
    long id = Id;
    // Iterates a copy because Remove may change PackCart.All.
    foreach (var c in PackCart.All.ToArray()) if (c != null && c.Id == id) c.Remove();
  }

  private void OnDeath()
  {
    if (nview == null || !nview.IsValid() || !nview.IsOwner() || dead) return;
    dead = true;
    fleeing = returning = false;
    // The key marks it dead; the bags are dropped where it fell.
    ZoneSystem.instance.SetGlobalKey(PackBeast.DeadKey(Id));
    if (Eq != null && Eq.GetInventory() != null)
    {
      var inv = Eq.GetInventory();
      foreach (var it in inv.GetAllItems())
        ItemDrop.DropItem(it, 0, transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0));
      // Items are dropped first and then cleared, so the load is not duplicated.
      inv.RemoveAll();
    }
    RemoveCarts();
    Log("died, bags dropped");
  }

  // Measured from its colliders, and its cart's, rather than from its centre,
  // otherwise orders stop far too soon.
  internal float DistanceTo(Vector3 point)
  {
    float gap = Distance(colliders, point);
    if (kind != null && kind.Cart)
      foreach (var c in PackCart.All)
        if (c != null && c.Id == Id) gap = Mathf.Min(gap, Distance(c.Colliders, point));
    return gap;
  }

  private static float Distance(Collider[] list, Vector3 point)
  {
    float nearest = float.MaxValue;
    if (list == null) return nearest;
    foreach (var c in list)
      if (c != null && c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy)
        nearest = Mathf.Min(nearest, Vector3.Distance(c.bounds.ClosestPoint(point), point));
    return nearest;
  }

  // The bags open only within reach of the bearer.
  internal void Open(Humanoid user)
  {
    if (Eq == null || user == null) return;
    float reach = kind != null ? kind.Reach : 2f;
    if (DistanceTo(user.transform.position) > reach)
    {
      user.Message(MessageHud.MessageType.Center, PackText.T("$td_juki_closer", reach), 0);
      return;
    }
    Eq.Interact(user, false, false);
  }

  private void LateUpdate()
  {
    // The container is kept at the local player while in reach and moved far
    // off otherwise.
    var player = Player.m_localPlayer;
    if (Eq == null || player == null || colliders == null) return;
    var pp = player.transform.position;
    // The extra 0.5 m beyond reach keeps the container near the player just past the edge;
    // otherwise it is moved 100 m away in the beast's direction.
    if (DistanceTo(pp) <= (kind != null ? kind.Reach : 2f) + 0.5f) { Eq.transform.position = pp; return; }
    Eq.transform.position = pp + (transform.position - pp).normalized * 100f;
  }

  internal void Obey(string order, long player, Vector3 at, long asker)
  {
    if (dead || !nview.IsValid() || !nview.IsOwner()) return;
    var zdo = nview.GetZDO();

    // Its owner left the world: it is taken away unless something keeps it.
    if (order == "logout")
    {
      if (Eq != null && Eq.GetInventory() != null) NoteCargo();
      // A hurt, fleeing, ridden, open or loaded beast stays in the world when its owner leaves.
      if (!Storable) return;
      if (leaving) StayAfterAll(null);
      Log("taken away: its owner left the world, " + Remaining());
      RemoveCarts();
      dead = true;
      ZNetScene.instance.Destroy(gameObject);
      return;
    }

    if (order == "return")
    {
      // Not while hurt, and not with bags full.
      if (Wounded) return;

      if (Eq != null && Eq.GetInventory() != null) NoteCargo();

      if (Cargo > 0) { PackNet.Reply(asker, "no", Id, 0, 0, "$td_juki_emptyfirst"); return; }
      if (Panicking) { PackNet.Reply(asker, "no", Id, 0, 0, "$td_juki_panic"); return; }
      if (Ridden) { PackNet.Reply(asker, "no", Id, 0, 0, "$td_juki_dismount"); return; }
      if (Held) { PackNet.Reply(asker, "no", Id, 0, 0, "$td_juki_bagsopen"); return; }
      // A repeated order while already waiting does not restart the timer or change the asker.
      if (leaving) return;

      leaving = true;
      leaveAsker = asker;
      leaveAt = Time.time + 2.0f;
      returning = false;
      ai.StopMoving();
      zdo.Set(LeaveKey, ZNet.instance.GetTime().AddSeconds(3).Ticks);
      PackNet.Show(LeaveToken, kind.Key, transform.position, 2, false);
      return;
    }

    if (leaving)
    {
      // Only the grave order breaks off the leaving.
      if (order != "grave") return;
      StayAfterAll(null);
    }

    if (order == "call")
    {
      if (Panicking) { PackNet.Reply(asker, "no", Id, 0, 0, "$td_juki_panic"); return; }
      returning = false;

      zdo.Set(GraveKey, false);
      Player target = null;
      foreach (var p in Player.GetAllPlayers()) if (p.GetPlayerID() == player) target = p;
      ai.ResetPatrolPoint();
      ai.SetFollowTarget(target != null ? target.gameObject : null);
      zdo.Set(ZDOVars.s_follow, target != null ? target.GetPlayerName() : "");
      Log("called");
    }
    else if (order == "stop" || order == "grave")
    {
      if (order == "stop" && Panicking) { PackNet.Reply(asker, "no", Id, 0, 0, "$td_juki_panic"); return; }
      returning = false;

      ai.SetFollowTarget(null);
      ai.SetPatrolPoint();
      ai.StopMoving();
      zdo.Set(ZDOVars.s_follow, "");
      if (order == "grave") zdo.Set(GraveKey, true);
      Log(order == "grave" ? "waits by its owner's grave" : "stopped");
    }
    else if (order == "near")
    {
      zdo.Set(GraveKey, false);
    }
    else if (order == "leash")
    {
      // Not moved while panicking, ridden, open or carrying anything; the refusal is silent.
      if (Panicking || Ridden || Held || Cargo > 0) return;
      fleeing = returning = false;
      var body = GetComponent<Rigidbody>();
      transform.position = at;
      if (body != null)
      {
        body.position = at;
        body.linearVelocity = Vector3.zero;
      }
      zdo.SetPosition(at);
      // A standing beast takes the new spot as its patrol point, so it does not walk back to the
      // old one.
      if (zdo.GetBool(ZDOVars.s_patrol, false)) ai.SetPatrolPoint();
      Log("brought to its owner");
    }
  }

  internal void Hurt(Character attacker)
  {
    // A second hit during a flight or the way back does not restart it.
    if (dead || attacker == null || Ridden || Running) return;
    // Only flees once below 80% health; a hit at 0.8 or above is ignored.
    if (character.GetHealthPercentage() >= 0.8f) return;
    start = transform.position;
    fleeing = true;
    returning = false;
    fleeUntil = Time.time + 10;

    nview.GetZDO().Set(PanicKey, ZNet.instance.GetTime().AddSeconds(10).Ticks);

    retarget = 0;
    threat = attacker;
    threatAt = attacker.transform.position;
    Log("hit by " + attacker.name.Replace("(Clone)", "") + ", flees for " + 10f + " s from " + start.ToString("F0"));
  }

  // True while it is deciding where to run, so the regular following is left off.
  internal bool Step(float dt)
  {
    if (!Running) return false;

    // A rider ends the flight, and the flag is cleared so it can be called
    // back afterwards.
    if (Ridden) { fleeing = returning = false; nview.GetZDO().Set(PanicKey, 0L); return false; }
    // After 10 s of flight it turns back and has 30 s to get there before giving up; the panic
    // flag is cleared at the turn so calls work again.
    if (fleeing && Time.time >= fleeUntil)
    {
      fleeing = false;
      returning = true;
      returnUntil = Time.time + 30;
      nview.GetZDO().Set(PanicKey, 0L);
    }

    if (fleeing)
    {
      if (threat != null) threatAt = threat.transform.position;
      retarget -= dt;
      if (retarget <= 0)
      {
        retarget = 0.5f;
        target = Away();
      }
      Go(dt, target, 0);
      return true;
    }

    // The owner, wherever they are by then; without one, the point it fled from.
    Player owner = Owner();
    // With a living owner it counts as back within 4 m of the owner's colliders or cart; without
    // one, within 2 m across the ground of where it fled from.
    bool back = owner != null ? DistanceTo(owner.transform.position) <= 4 : Flat(transform.position - start).magnitude < 2;
    if (back || Time.time >= returnUntil)
    {
      returning = false;
      ai.StopMoving();
      if (ai.GetFollowTarget() == null && nview.GetZDO().GetBool(ZDOVars.s_patrol, false)) ai.SetPatrolPoint();
      Log(back ? "back after the flight" : "gave up the way back");
      return false;
    }
    // A stop distance of 0 walks right up to the owner; the flight start only needs reaching
    // within 1 m.
    Go(dt, owner != null ? owner.transform.position : start, owner != null ? 0f : 1f);
    return true;
  }

  // By the player id stored at spawn.
  private Player Owner()
  {
    long id = nview.GetZDO().GetLong(OwnerKey, 0);
    foreach (var p in Player.GetAllPlayers()) if (p.GetPlayerID() == id && !p.IsDead()) return p;
    return null;
  }

  private void Go(float dt, Vector3 point, float distance)
  {
    bool arrived = Walk(ai, dt, point, distance, true);
    var flat = Flat(point - transform.position);

    // MoveTo can report arrival while the point is still over 2 m off across the ground, so it is
    // pushed on directly.
    if (arrived && flat.magnitude > 2) ai.MoveTowards(flat.normalized, true);
  }

  internal bool Detour()
  {
    var follow = ai.GetFollowTarget();
    if (follow == null || Ridden)
    {
      sampled = Time.time;
      sample = transform.position;
      return false;
    }
    var flat = Flat(follow.transform.position - transform.position);

    // While a detour runs it goes round sideways before walking at the owner again.
    if (Time.time < detourUntil)
    {
      var turn = Vector3.Cross(Vector3.up, flat.normalized) * side;
      ai.MoveTowards((turn + flat.normalized * 0.4f).normalized, true);
      return true;
    }

    // Checked every two seconds; near the owner it counts as not stuck.
    if (Time.time - sampled < 2.0f) return false;
    // Stuck means over 6 m from the owner yet moved less than 0.8 m across the ground in the last
    // two seconds.
    bool stuck = flat.magnitude > 6 && Flat(transform.position - sample).magnitude < 0.8f;
    sampled = Time.time;
    sample = transform.position;
    if (!stuck) return false;
    // The side flips on each detour, so a second snag on the same obstacle tries the other way
    // round.
    side = -side;
    detourUntil = Time.time + 1.5f;
    character.Jump(false);
    Log("caught on something while following: tries round it");
    return true;
  }

  private static Vector3 Flat(Vector3 v)
  {
    v.y = 0;
    return v;
  }

  // A point on a ring around itself, on the side away from wherever the hit came from.
  private Vector3 Away()
  {
    var home = transform.position;
    var from = Flat(home - threatAt);
    // Standing almost on the threat leaves no direction to flee, so its own facing is used
    // instead.
    from = from.sqrMagnitude < 0.01f ? Flat(transform.forward).normalized : from.normalized;

    Vector3 chosen = Vector3.zero;
    float score = -1;
    foreach (float step in new[] {10f, 5f})
    {
      for (int a = 0; a <= 180; a += 30)
        for (int sign = -1; sign <= 1; sign += 2)
        {
          var dir = Quaternion.Euler(0, a * sign, 0) * from;
          var point = home + dir * step;
          // Keeps every flight point within 39 m of where it was first hit, so repeated retargets
          // cannot carry it off for good.
          if (Flat(point - start).magnitude > 39) continue; // not too far off the point it fled from

          // Keeps off the water unless it is swimming already.
          if (ZoneSystem.instance.GetSolidHeight(point, out float h, 1000)) point.y = h;
          if (point.y < ZoneSystem.instance.m_waterLevel - 0.5f && !character.IsSwimming()) continue;

          // Prefers the point that ends up furthest from the hit, not just the steepest away.
          float s = Flat(point - threatAt).magnitude - a * 0.01f;
          if (s > score) { score = s; chosen = point; }
        }
      // The far ring is tried first and the near ring only if no far point passed; score starts at
      // -1 so any kept point wins, since a distance minus at most 1.8 from the angle term stays
      // above -1 here.
      if (score >= 0) return chosen; // the far ring first, the near one only if that finds nothing
    }
    // With both rings rejected it heads 37 m out from the flight start along its current bearing,
    // inside the 39 m limit the rings keep. If it stands exactly on the start, the normalized zero
    // vector leaves it aimed at the start itself.
    return start + Flat(home - start).normalized * 37f;
  }
}
