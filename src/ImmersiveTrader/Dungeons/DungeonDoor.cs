using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    // A wall opening. Use it or step into it; it sends the player through to the other end.

    public sealed class DungeonDoor : MonoBehaviour, Hoverable, Interactable
    {
        private Transform target;
        private string text;
        /// <summary>
        /// Shared by all doors, so passing through one blocks the door at the far end for three
        /// seconds and the player does not bounce straight back.
        /// </summary>
        private static float lastUse = -10f;

        internal static DungeonDoor Make(Transform parent, Vector3 localPosition, string text, Transform target)
        {
            GameObject go = Scenery.Box("Doorway", parent, localPosition, new Vector3(4f, 2f, 0.1f),
                "piece_nonsolid", solid: true);
            var mesh = go.GetComponent<MeshRenderer>();
            if (mesh != null && mesh.sharedMaterial != null)
            {
                var dark = new Material(mesh.sharedMaterial);
                if (dark.HasProperty("_Color"))
                    dark.color = new Color(0.02f, 0.02f, 0.03f, 1f);
                mesh.sharedMaterial = dark;
            }
            var door = go.AddComponent<DungeonDoor>();
            door.target = target;
            door.text = text;
            return door;
        }

        private bool zone;       // step into the box and it goes
        private Vector3 half;

        // a box the player walks into to be sent through
        internal static DungeonDoor MakeZone(Transform parent, Vector3 centre, Vector3 halfSize, string text, Transform target)
        {
            GameObject go = Scenery.Body("Hollow", parent, centre, halfSize * 2f, "piece_nonsolid");
            var door = go.AddComponent<DungeonDoor>();
            door.target = target;
            door.text = text;
            door.zone = true;
            door.half = halfSize;
            return door;
        }

        public string GetHoverName() => text;
        public float GetHoverOffset() => 0f;

        private static bool hoverLogged;
        public string GetHoverText()
        {
            if (!hoverLogged)
            {
                hoverLogged = true;
                Host.Log.LogInfo("IT dung door: the hover text works (" + text + ").");
            }
            return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // the game's own use key; walking into the opening works too (see Update)
            var player = user as Player;
            if (hold || player == null)
                return false;
            return Use(player);
        }

        private bool Use(Player player)
        {
            if (target == null || Time.time - lastUse < 3f) // a moment so no spam-click loop
                return false;
            // lastUse only advances on success, so a refused teleport can be retried on the next
            // frame.
            bool ok = player.TeleportTo(target.position, target.rotation, false);
            if (ok)
                lastUse = Time.time;
            Host.Log.LogInfo("IT dung door: " + text + (ok ? "" : " - the game refused the teleport"));
            return ok;
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting() || transform.parent == null)
                return;

            // The offset is taken in the parent's space so the door's own local position is the
            // box centre, independent of the world placement.
            Vector3 offset = transform.parent.InverseTransformPoint(player.transform.position) -
                             transform.localPosition;

            if (zone) // step inside the box and go
            {
                if (Mathf.Abs(offset.x) < half.x &&
                    offset.y > -half.y - 1.2f && offset.y < half.y &&   // feet may be below the box
                    Mathf.Abs(offset.z) < half.z)
                    Use(player);
                return;
            }

            // standing in the doorway: 3.8 wide, 2.2 tall, 1.2 deep
            if (Mathf.Abs(offset.x) < 1.9f && offset.y > -1.6f && offset.y < 0.6f &&
                Mathf.Abs(offset.z) < 0.6f)
                Use(player);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
