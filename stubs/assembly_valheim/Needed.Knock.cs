// Stand-in for the game's pushback (assembly_valheim: Character.ApplyPushback / AddPushbackForce): a blow stores a
// horizontal push velocity (its force over the character's mass, × 2.5) that the walk adds to his own each physics step
// and that dies away quickly (about a fifth of a second's worth of it moves him), so a strong blow can push him off a
// deck or over a drop; a kinematic body (a fixed piece such as the training dummy) is not pushed.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character
{
    [NonSerialized] private Vector3 m_pushForce;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPushbackForce(ref Vector3 velocity)
    {
        if (m_pushForce == Vector3.zero) return;
        velocity += m_pushForce;
        m_pushForce *= Mathf.Max(0f, 1f - 5f * Time.fixedDeltaTime);
        if (m_pushForce.sqrMagnitude < 0.01f) m_pushForce = Vector3.zero;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce <= 0f || dir == Vector3.zero || (m_body != null && m_body.isKinematic)) return;
        Vector3 push = dir * (pushForce / (m_body != null ? m_body.mass : 1f) * 2.5f);
        push.y = 0f;
        if (push.sqrMagnitude > m_pushForce.sqrMagnitude) m_pushForce = push;
    }
}
