using UnityEngine;

namespace ImmersiveTrader.Components;

// Neck track: the vendor pivots its model toward the nearest player within `Range`
// every frame, and turns back to face forward when nobody is there. Slerps at a
// capped rate so turns animate rather than snap. Animator-free by design: the model
// transform is rotated directly. Re-finds the visual child if it goes missing.
public sealed class TraderLookAt : MonoBehaviour
{
    private const float Range = 7f;
    private const float TurnSpeed = 4f;              // slerp rate per second

    private Transform _model;
    private float _nextFind;

    private void LateUpdate()
    {
        if (_model == null)
        {
            if (Time.time < _nextFind) return;          // retry at 1 Hz, not every frame
            _nextFind = Time.time + 1f;
            _model = transform.Find("ImmersiveTrader_PlayerVisual") ?? transform.Find("Visual");
            if (_model == null) return;
        }

        // Sit down: stop tracking and face forward, so the vendor looks natural in the booth.
        var seated = GetComponent<TraderSeated>();
        if (seated != null && !seated.Standing) { _model.localRotation = Quaternion.identity; return; }

        Player nearest = null;
        // Starting at Range squared means only players strictly inside 7 units qualify, so
        // comparing squared distances (49) avoids a square root.
        var nearestSqr = Range * Range;
        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null) continue;
            var sqr = (player.transform.position - transform.position).sqrMagnitude;
            if (sqr < nearestSqr) { nearestSqr = sqr; nearest = player; }
        }

        var target = transform.rotation;                // face forward when nobody is near
        if (nearest != null)
        {
            var toward = nearest.transform.position - transform.position;
            // Flattening height keeps the turn to yaw only, so the model never tilts toward a
            // player above or below it.
            toward.y = 0f;
            // Below 0.1 units horizontally the direction is unreliable, so the target stays
            // forward.
            if (toward.sqrMagnitude > 0.01f) target = Quaternion.LookRotation(toward);
        }
        // At 60 fps each frame covers about 0.067 of the remaining angle; frames of 0.25 s or
        // longer clamp to 1 and snap.
        _model.rotation = Quaternion.Slerp(_model.rotation, target,
            Mathf.Clamp01(Time.deltaTime * TurnSpeed));
    }
}
