using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea;

/// <summary>
/// A monster belonging to a sea event. It may be set to hunt players; once
/// its event is over and it or the nearest player is far from where it
/// started, it swims back there.
/// </summary>
public sealed class SeaEventMonster : MonoBehaviour
{
    private static readonly AccessTools.FieldRef<MonsterAI, Character> Target
        = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    private static readonly MethodInfo MoveTo = AccessTools.Method(typeof(BaseAI), "MoveTo");

    private ZNetView view;
    private MonsterAI ai;
    private float next;

    /// <summary>
    /// Read from the ZDO, so every peer sees the same return state.
    /// </summary>
    internal bool Returning
        => view != null && view.IsValid() && view.GetZDO().GetInt(SeaKeys.Return, 0) == 1;

    private void Start()
    {
        view = GetComponent<ZNetView>();
        ai = GetComponent<MonsterAI>();
        if (ai == null) return;

        // Wide senses: it notices players all around it.
        ai.m_viewRange = 50f;
        ai.m_viewAngle = 360f;
        // A hear range of 9999 makes the creature hear every player in practice.
        ai.m_hearRange = 9999f;
        ai.SetDespawnInDay(false);
        ai.SetEventCreature(false);
    }

    private void Update()
    {
        if (Time.time < next) return;
        next = Time.time + 1f;
        // Only the owner decides, once a second, and a returning monster is not re-evaluated.
        if (view == null || !view.IsValid() || !view.IsOwner() || Returning) return;

        ZDO zdo = view.GetZDO();
        if (ai != null && zdo.GetInt(SeaNames.Key("hunter"), 0) == 1)
        {
            ai.SetHuntPlayer(true);
            ai.Alert();
        }
        if (!SeaEventClient.Over(zdo.GetInt(SeaKeys.Event, 0))) return;

        // The way back is written on the creature, so every peer agrees.
        Vector3 from = zdo.GetVec3(SeaKeys.Start, transform.position);
        // It turns back when it or the nearest player is more than 1000 m on the flat from its
        // start.
        bool far = Flat(transform.position, from) > 1000f;
        Player player = Player.GetClosestPlayer(transform.position, 100000f);
        if (player != null && Flat(player.transform.position, from) > 1000f) far = true;
        if (far)
        {
            zdo.Set(SeaKeys.Return, 1);
            SeaLog.Info("events: " + Utils.GetPrefabName(gameObject) + " turns back to where it came from.");
        }
    }

    private static float Flat(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    internal void GoHome(float dt)
    {
        // The target is dropped each call so the game's AI does not pull it back to a fight.
        Target(ai) = null;
        Vector3 from = view.GetZDO().GetVec3(SeaKeys.Start, transform.position);
        // MoveTo(dt, point, dist, run).
        if (MoveTo != null) MoveTo.Invoke(ai, new object[] { dt, from, 10f, true });
    }

    /// <summary>
    /// Every creature marked as an event monster gets this component.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "Awake")]
    internal static class Wake
    {
        private static void Postfix(MonsterAI __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO().GetInt(SeaNames.Key("monster"), 0) != 1) return;
            if (__instance.GetComponent<SeaEventMonster>() == null)
                __instance.gameObject.AddComponent<SeaEventMonster>();
        }
    }

    /// <summary>
    /// While it returns, the owner walks it home instead of running the
    /// game's own AI.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class Home
    {
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            SeaEventMonster mine = __instance.GetComponent<SeaEventMonster>();
            // Other peers and non-returning monsters run the game's own AI.
            if (mine == null || !mine.Returning || !mine.view.IsOwner()) return true;
            mine.GoHome(dt);
            // Skips the original UpdateAI and reports it handled.
            __result = true;
            return false;
        }
    }
}
