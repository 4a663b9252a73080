namespace ObriNia.Sea;

using HarmonyLib;
using UnityEngine;

// Nobody can place a build piece where a plan is being applied. A lot swaps its ground for a floor that holds
// wood, so building while it writes would hang pieces over air or inside the new ground.
internal static class IslandProtect
{
  internal static bool Editing;

  internal static bool Inside(Vector3 at)
  {
    // While a plan is being applied, protection is off, so the edit itself can place pieces.
    if (Editing) return false;

    foreach (SeaIsland island in SeaIsland.All)
    {
      if (island == null) continue;
      IslandPlan plan = island.Plan;
      // A radius of zero or less means the island has no protected area.
      if (plan == null || plan.Protect <= 0) continue;

      Vector3 d = at - island.transform.position;
      d.y = 0f;
      // Squared distances avoid a square root; the check is flat, so height never matters.
      if (d.sqrMagnitude < plan.Protect * plan.Protect) return true;
    }

    return false;
  }
}

// Every frame that shows the placement ghost, this looks where it is sitting: inside an island's protected
// radius it is forced to a no-build zone, so you cannot build where we are writing.
[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
internal static class IslandNoBuild
{
  private static readonly System.Reflection.FieldInfo Ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
  private static readonly System.Reflection.FieldInfo Status = AccessTools.Field(typeof(Player), "m_placementStatus");
  private static readonly System.Reflection.MethodInfo Valid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

  private static void Postfix(Player __instance)
  {
    try
    {
      GameObject g = Ghost != null ? Ghost.GetValue(__instance) as GameObject : null;
      // An inactive ghost means nothing is being placed, so the status is left untouched.
      if (g == null || !g.activeSelf || !IslandProtect.Inside(g.transform.position)) return;
      // Status has no null check, but any failure here lands in the catch, so the game's own
      // update goes on.
      Status.SetValue(__instance, Player.PlacementStatus.NoBuildZone);
      if (Valid != null) Valid.Invoke(__instance, new object[] { false });
    }
    catch (System.Exception) { }
  }
}
