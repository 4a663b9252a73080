using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// The root where the extractor has to be set up while a quest step waits for it; it is
    /// set up with [<b>$KEY_Use</b>].
    /// </summary>
    internal sealed class RootSpot : MonoBehaviour, Interactable
    {
        internal QuestDef Q;
        internal int Step;
        internal ObjectiveDef O;
        private float next;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key, and users that are not players, do nothing.
            if (hold || !(user is Player)) return false;
            return QuestSites.RootPlaced(Q, Step, O, this);
        }
        /// <summary>
        /// No item can be used on the root, so this always returns false.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        internal string Prompt()
        {
            // The prompt set on the objective is used; without one, the translated default text is
            // shown.
            return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] "
                                                  + (O != null && !string.IsNullOrEmpty(O.Prompt) ? O.Prompt : Tr.T("Set up the extractor")));
        }

        // out of date (step, state) or removed: goes, so the place set with the extractor does not stay
        private void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 1f;
            // Checked once a second; a quest that is no longer active, or has moved to another
            // step, takes the spot away.
            if (Q == null || QuestProgress.GetState(Q) != QuestState.Active || QuestProgress.Step(Q) != Step)
                Destroy(this);
        }
        /// <summary>
        /// The root is released whenever the component goes, whether that is from the check above
        /// or from the object being destroyed.
        /// </summary>
        private void OnDestroy() { QuestMarkers.ReleaseRoot(gameObject); }
    }

    /// <summary>Adds the prompt asking for the extractor to the hover text of a root that waits for it.</summary>
    [HarmonyLib.HarmonyPatch(typeof(ResourceRoot), "GetHoverText")]
    internal static class RootHoverPatch
    {
        private static void Postfix(ResourceRoot __instance, ref string __result)
        {
            RootSpot s = __instance ? __instance.GetComponent<RootSpot>() : null;
            if (s) __result = __result + "\n" + s.Prompt();
        }
    }
}
