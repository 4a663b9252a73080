/*
 * Receives TdSkill animation events and passes the step name to the CreatureSkills component on
 * this object or its parents.
 */
using UnityEngine;

namespace ObriNia.Dungeons
{
    public sealed class SkillEvents : MonoBehaviour
    {
        private CreatureSkills owner;

        public void TdSkill(string step)
        {
            // The lookup happens on the first event and is cached afterwards.
            if (owner == null)
                owner = GetComponentInParent<CreatureSkills>();
            if (owner != null)
                owner.Event(step);
        }
    }
}
