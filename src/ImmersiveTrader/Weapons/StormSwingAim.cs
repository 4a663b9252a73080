using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Weapons {

    /// <summary>
    /// Tilts the player's spine with the camera AFTER the animation, so the Tethered
    /// Storm is thrown where the crosshair points, both up and down. It is applied in
    /// LateUpdate (after Animator.Update) and it is idempotent per frame: the target is
    /// built from the value without the effect of the last frame, stored, and the
    /// rotation is only touched if nothing else has written it since. Only for the
    /// local player.
    /// </summary>
    internal sealed class StormSwingAim : MonoBehaviour {
        private const float Ease = 8f;
        private const float PitchSpeed = 12f;

        private Player player;
        private Transform spine;
        private float weight, smoothPitch;
        private Quaternion baseLocal, applied;
        private bool hasApplied;

        private void Awake() { player = GetComponent<Player>(); }

        /// <summary>
        /// Only the first Variant counts, so the tilt applies to the Tethered Storm alone.
        /// </summary>
        private static bool StormInHand(Player p) {
            ItemDrop.ItemData it = p.GetCurrentWeapon();
            return it != null && it.m_shared != null &&
                   it.m_shared.m_name == BjornStaff.ItemName(BjornStaff.Variants[0]);
        }

        private static Transform Find(Transform root, string name) {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        private void LateUpdate() {
            if (player == null || player != Player.m_localPlayer) return;
            bool active = player.InAttack() && StormInHand(player);
            // Eases in and out over 1/8 second at full change.
            weight = Mathf.MoveTowards(weight, active ? 1f : 0f, Time.deltaTime * Ease);
            if (spine == null) {
                // Spine lookup is deferred until first needed, and tried again while it is not
                // found.
                if (weight <= 0f) return;
                spine = Find(player.transform, "Spine1");
                if (spine == null) return;
            }
            if (weight <= 0f) {
                if (hasApplied) {
                    // Restores the base only when the rotation is still the one written here;
                    // another writer's value is kept.
                    if (Quaternion.Angle(spine.localRotation, applied) < 0.05f) spine.localRotation = baseLocal;
                    hasApplied = false;
                }
                return;
            }
            Quaternion cur = spine.localRotation;
            // When the rotation is still the one written last frame, the stored base is reused so
            // the tilt does not stack; otherwise the animation's fresh value becomes the base.
            Quaternion baseQ = hasApplied && Quaternion.Angle(cur, applied) < 0.05f ? baseLocal : cur;
            baseLocal = baseQ;
            // Pitch from the look direction's height: y = 0.5 gives 30°. The clamp keeps Asin in
            // its domain.
            float goal = Mathf.Asin(Mathf.Clamp(player.GetLookDir().y, -1f, 1f)) * Mathf.Rad2Deg;
            smoothPitch = hasApplied
                ? Mathf.Lerp(smoothPitch, goal, 1f - Mathf.Exp(-PitchSpeed * Time.deltaTime))
                : goal;
            Quaternion parent = spine.parent != null ? spine.parent.rotation : Quaternion.identity;
            // Tilt is built in world space about the player's right axis, then turned back into
            // the spine's local space.
            Quaternion world = Quaternion.AngleAxis(-smoothPitch * weight, player.transform.right) * (parent * baseQ);
            applied = Quaternion.Inverse(parent) * world;
            spine.localRotation = applied;
            hasApplied = true;
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class StormSwingAimPatch {
        private static void Postfix(Player __instance) {
            // Guarded so a second Awake does not add a second component.
            if (__instance != null && __instance.GetComponent<StormSwingAim>() == null)
                __instance.gameObject.AddComponent<StormSwingAim>();
        }
    }
}
