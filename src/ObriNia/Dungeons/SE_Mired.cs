using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// Slows whoever stands in a snare zone.
    /// </summary>
    public sealed class SE_Mired : StatusEffect
    {
        public float Factor = 0.6f;

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Speed is scaled to 60 percent, whatever the direction.
            speed = speed * Factor;
        }
    }
}
