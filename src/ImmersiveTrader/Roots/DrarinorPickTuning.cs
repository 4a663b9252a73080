using UnityEngine;

namespace ImmersiveTrader.Roots;

/// <summary>
/// Gameplay tuning on the cloned pickables: how much one pick yields, and how
/// long the source takes before another pick yields again.
/// </summary>
public sealed class DrarinorPickTuning : MonoBehaviour
{
    public string Kind;

    private void Awake()
    {
        var pickable = GetComponent<Pickable>();
        // The other config entries are assumed bound whenever FlowersPerPick is.
        if (!pickable || RootsModule.FlowersPerPick == null)
        {
            return;
        }
        // Any other Kind keeps the pickable's own values.
        switch (Kind)
        {
            case "flower":
                pickable.m_amount = RootsModule.FlowersPerPick.Value;
                pickable.m_respawnTimeMinutes = RootsModule.FlowerRegrowMinutes.Value;
                break;
            case "oyster":
                pickable.m_respawnTimeMinutes = RootsModule.OysterRegrowMinutes.Value;
                break;
            case "rosemary":
                pickable.m_respawnTimeMinutes = RootsModule.RosemaryRegrowMinutes.Value;
                break;
        }
    }

    // The pickable's own UpdateRespawn loop is replaced by one that runs
    // every second.
    private void Start()
    {
        var pickable = GetComponent<Pickable>();
        if (!pickable)
        {
            return;
        }
        pickable.CancelInvoke("UpdateRespawn");
        // A random first delay spreads the checks of many pickables across different frames.
        pickable.InvokeRepeating("UpdateRespawn", Random.Range(0.2f, 1f), 1f);
    }
}
