// Stand-in for the game's ship driving herself by forces (Ship's sail and oars): her sail or oars push her along her
// keel towards her setting's speed, the sail's scaled by her sail force factor and the oars' by her backward force (a
// ship upgrade's bonus), and the water holds her across the keel; so what else pulls at her hull (a rope) slows or
// draws her.
using UnityEngine;

public partial class Ship
{
    // The stand-in hulls' own sail and oar factors, at which she makes her setting's plain speed.
    private const float PlainSail = 0.1f, PlainOars = 0.5f;
    // How quickly (per second) she gains her setting's speed along the keel and loses way across it.
    private const float Way = 2f, Keel = 1f;

    private float SettingSpeed() => m_speed == Speed.Full ? 8f * SailWind() * m_sailForceFactor / PlainSail
        : m_speed == Speed.Half ? 5f * SailWind() * m_sailForceFactor / PlainSail
        : m_speed == Speed.Slow ? 2f * m_backwardForce / PlainOars : m_speed == Speed.Back ? -m_backwardForce / PlainOars : 0f;

    private void Drive(Rigidbody body, float speed, float dt)
    {
        Vector3 fwd = transform.forward, vel = body.linearVelocity;
        float along = Vector3.Dot(vel, fwd);
        Vector3 across = vel - fwd * along; across.y = 0f;
        body.linearVelocity = vel + fwd * ((speed - along) * Mathf.Clamp01(Way * dt)) - across * Mathf.Clamp01(Keel * dt);
    }
}
