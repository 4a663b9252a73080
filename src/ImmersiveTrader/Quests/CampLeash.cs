using System;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// Brings a quest creature that has put a long way between itself and its camp, or that
    /// has stopped getting any nearer to it, back to a spot close to the camp.
    /// One that has a target near or is by the camp is left alone; it is checked every two
    /// seconds and only by the owner of the creature's view on the network, so a host and a
    /// player elsewhere never carry it off at the same moment.
    /// </summary>
    internal sealed class CampLeash : MonoBehaviour
    {
        internal string QuestId = "";
        internal Vector3 Camp;
        private float next;
        private float bestDist = float.MaxValue;
        private float progressAt;
        private void Start()
        {
            progressAt = Time.time;
            ai = GetComponent<MonsterAI>();
            Character c = GetComponent<Character>();
            flying = c != null && c.m_flying;
        }
        // How near it has come to the camp and when it last came nearer: a walking one that
        // has not for a while is taken to be stuck.
        private MonsterAI ai;
        private bool flying;
        private void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 2f;
            ZNetView view = GetComponent<ZNetView>();
            // Only the owner of the view moves the creature, so two peers never teleport it at
            // once.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            Vector3 off = transform.position - Camp;
            // Height is ignored, so a camp on a slope or a creature on a ledge is measured across
            // the ground only.
            off.y = 0f;
            float dist = off.magnitude;
            // Only a gain of more than 1.5 m counts as progress, so small wandering does not reset
            // the stuck timer.
            if (dist < bestDist - 1.5f) { bestDist = dist; progressAt = Time.time; }
            Character target = null;
            try { target = ai != null ? ai.GetTargetCreature() : null; } catch (Exception) { }
            // && binds tighter than ||: it is either a target within 14 m, or within 12 m of the
            // camp.
            if (target != null && Vector3.Distance(target.transform.position, transform.position) < 14f || dist <= 12f)
            {
                // its target is close, or it is back by the camp: all is well
                progressAt = Time.time;
                if (dist < bestDist) bestDist = dist;
                return;
            }
            // Flying creatures are never treated as stalled, because their distance can stand
            // still while they circle.
            bool stalled = !flying && Time.time - progressAt > 8f;
            // Example: at 40 m, a walker with no progress for 9 s is moved; a flyer at 40 m is
            // moved only once past 60 m.
            if (dist <= 60f && !stalled) return;
            Vector3 spot;
            // When no spot is found, the creature stays and the check is tried again 2 s later.
            if (!QuestSites.RescueSpot(QuestId, gameObject, Camp, out spot)) return;
            Rigidbody rb = GetComponent<Rigidbody>();
            transform.position = spot;
            if (rb)
            {
                rb.position = spot;          // so the next simulation step does not send it back
                rb.linearVelocity = Vector3.zero;
            }
            bestDist = float.MaxValue;       // starts measuring again from the new place
            progressAt = Time.time;
        }
    }
}
