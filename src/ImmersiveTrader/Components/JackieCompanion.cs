using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// Jackie, the Troldad's dog: instead of the game's monster AI he stays by his master, running back when he
    /// is far and wandering round him otherwise (round his own home when the Troldad is not there).
    /// </summary>
    public sealed class JackieCompanion : MonoBehaviour
    {
        private const float Near = 4f, Far = 12f, Seek = 60f;
        private Vector3 _home;

        private void Awake() => _home = transform.position;

        public void Drive(MonsterAI ai, float dt)
        {
            var master = Object.FindObjectsByType<TraderNpc>(FindObjectsSortMode.None)
                .Where(n => n != null && n.TraderId == "troldad" && Vector3.Distance(n.transform.position, transform.position) <= Seek)
                .OrderBy(n => (n.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
            Vector3 centre = master != null ? master.transform.position : _home;
            float distance = Utils.DistanceXZ(centre, transform.position);
            if (distance > Near) ai.MoveTo(dt, centre, Near * 0.5f, distance > Far);
            else ai.RandomMovementArroundPoint(dt, centre, Near, false);
        }
    }
}
