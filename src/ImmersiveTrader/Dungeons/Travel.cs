using UnityEngine;

namespace ObriNia.Dungeons
{
    // Walking between rooms, and the way back out.
    //
    // The way back is remembered twice over: DungeonRun keeps it for the whole run, in the
    // player's save, and BackPosition covers a run that has none kept there.
    internal static class Travel
    {
        // Where the player stood when a run without a saved way back began.
        internal static Vector3 BackPosition;
        /// <summary>
        /// Left at the zero vector, BackPosition means no place is kept; GoBack then skips this
        /// fallback.
        /// </summary>
        internal static Quaternion BackRotation = Quaternion.identity;

        // Leaving the dungeon: the place it started. Never cuts out under the player.
        internal static void GoBack(Player player, Transform room)
        {
            // The run's leftovers are cleared before the teleport, while the room's position is
            // still known.
            if (room != null) DungeonRun.Cleanup(room.position);
            if (DungeonRun.TryBack(player, out Vector3 position, out Quaternion facing))
                player.TeleportTo(position, facing, true);
            else if (BackPosition != Vector3.zero)
                player.TeleportTo(BackPosition, BackRotation, false);
            else
            {
                // With no way back kept anywhere, the player lands half a metre above the ground
                // under the room or under themselves.
                Vector3 safe = room != null ? room.position : player.transform.position;
                // Sampled from height zero; where ZoneSystem is missing or gives no height, the
                // result is 0.5.
                safe.y = Ground(new Vector3(safe.x, 0f, safe.z)) + 0.5f;
                player.TeleportTo(safe, player.transform.rotation, false);
            }
        }

        // Where the player steps out, from the room's own marked entry point in its template.
        // The room's colliders are a fraction of a second late arriving, so stepping out is
        // taken up once the room is built.
        internal static void Entry(RoomTemplateFile template, out Vector3 position, out Quaternion facing)
        {
            // Without an entry mark, the player arrives one metre above the room's origin.
            position = Vector3.up;
            facing = Quaternion.identity;
            foreach (TemplateObject obj in template.Objects)
                if (string.Equals(obj.Prefab, "testdung_mark_entry", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Lifted 0.2 so the player does not start inside the floor.
                    position = obj.Position + Vector3.up * 0.2f;
                    facing = obj.Rotation;
                    return;
                }
        }

        internal static GameObject Stamp(string name, Vector3 spot, Quaternion turn)
        {
            RoomTemplateFile blueprint = Blueprints.Find(name);
            if (blueprint == null) return null;
            GameObject holder = Spawn("itdung_room", spot, turn);
            if (holder == null) return null;
            // The room's name is stored on its ZDO.
            holder.GetComponent<ZNetView>().GetZDO().Set("tdr_name", name);

            Entry(blueprint, out Vector3 entry, out Quaternion entryFacing);
            // The entry point is in template coordinates, so it is turned and moved with the room.
            Vector3 arrive = spot + turn * entry;
            Quaternion arriveFacing = turn * entryFacing;
            TemplateRoom built = holder.GetComponent<TemplateRoom>();
            // The teleport waits until the room is built, so its colliders exist under the player.
            if (built != null) built.OnBuilt = () =>
            {
                Player player = Player.m_localPlayer;
                if (player != null) player.TeleportTo(arrive, arriveFacing, false);
            };
            else if (Player.m_localPlayer != null)
                Player.m_localPlayer.TeleportTo(arrive, arriveFacing, false);
            return holder;
        }

        internal static float Ground(Vector3 at)
        {
            // Without a zone system or ground sample, the height given in is returned unchanged.
            return ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(at, out float height) ? height : at.y;
        }

        private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            return prefab != null ? Object.Instantiate(prefab, position, rotation) : null;
        }
    }
}
