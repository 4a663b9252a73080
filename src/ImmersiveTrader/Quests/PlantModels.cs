/*
 * Hides an object's own visuals so that another model can be shown in their place.
 */
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    internal static class PlantModels
    {
        // Drops the object's LOD groups and switches off every renderer, so
        // a replacement model can stand in its place.
        internal static void HideOriginal(GameObject obj)
        {
            // The LOD groups are removed first and at once, because a live LODGroup turns
            // renderers back on as the camera distance changes.
            foreach (LODGroup lod in obj.GetComponentsInChildren<LODGroup>(true))
                Object.DestroyImmediate(lod);
            foreach (Renderer renderer in obj.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
        }
    }
}
