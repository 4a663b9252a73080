using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// In the swamp crypt a thrown lever keeps the gate of its own id open: a gate made again (a reload,
    /// another owner) is opened once more while its lever stands thrown.
    /// </summary>
    internal static class SwampLeverGates
    {
        private static float next;

        /// <summary>Once a second, over the rooms whose prefab name starts with the prefix.</summary>
        internal static void Tick(string prefix)
        {
            if (Time.time < next || ZDOMan.instance == null) return;
            next = Time.time + 1f;
            foreach (TemplateRoom room in TemplateRoom.All)
            {
                if (room == null || room.State == null || !room.State.Valid || !room.name.StartsWith(prefix, System.StringComparison.Ordinal)
                    || !room.TemplateName.StartsWith("d_swamp", System.StringComparison.OrdinalIgnoreCase)) continue;
                foreach (Lever lever in room.GetComponentsInChildren<Lever>(true))
                {
                    RoomState state = lever.State;
                    if (state == null || state.GetInt(state.K(lever.Id, "lvs")) != 1) continue;
                    string[] gate = state.GetString(state.K(lever.Id, "gate"), "").Split(':');
                    if (gate.Length != 2 || !long.TryParse(gate[0], out long user) || !uint.TryParse(gate[1], out uint id)) continue;
                    ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(user, id));
                    if (zdo != null && (zdo.GetBool(Host.GateLocked, false) || zdo.GetInt(ZDOVars.s_state, 0) == 0)) Gates.Open(state, lever.Id);
                }
            }
        }
    }
}
