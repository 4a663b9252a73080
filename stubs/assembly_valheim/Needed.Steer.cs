// Stand-in for the game's ship steering by her rudder (Ship's rudder force): the rudder value (-1 port .. 1 starboard)
// turns her about her up axis at a rate of her steering force (the oars', m_stearForce) plus her way along the keel times
// her steering-with-speed factor (the sail's, m_stearVelForceFactor), so a ship upgrade's turning bonus counts; her way
// and those aboard turn with the hull about its centre.
using UnityEngine;

public partial class Ship
{
    // Degrees per second a full rudder turns her per unit of steering force.
    private const float TurnRate = 20f;

    private void Steer(Rigidbody body, float way, float dt)
    {
        if (m_rudderValue == 0f) return;
        var turn = Quaternion.AngleAxis(TurnRate * m_rudderValue * (m_stearForce + way * m_stearVelForceFactor) * dt, Vector3.up);
        Vector3 centre = transform.position;
        transform.rotation = turn * transform.rotation;
        if (body != null && !body.isKinematic) body.linearVelocity = turn * body.linearVelocity;
        foreach (Player p in m_players) { p.transform.position = centre + turn * (p.transform.position - centre); p.transform.rotation = turn * p.transform.rotation; }
    }
}
