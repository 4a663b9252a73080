// Stand-in for Valheim's Floating (assembly_valheim): the floating body and its static liquid-level query, used by
// the pack animals' summoning (a wet spot is refused) and the sea. The stand-in world's liquid is the sea at the
// zone system's water level; there is no tar.
using UnityEngine;

public partial class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
        => type != LiquidType.Tar && ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
}
