/*
 * Holds four visual objects, young and middle stages, each with an unhealthy variant.
 */
using UnityEngine;

namespace ImmersiveTrader.Roots;

public sealed class DrarinorPlantVisuals : MonoBehaviour
{
    public GameObject Young;
    public GameObject YoungUnhealthy;
    public GameObject Middle;
    public GameObject MiddleUnhealthy;
}
