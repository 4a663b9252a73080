/*
 * Gives an object an icy look by swapping the materials of every non-particle renderer, inactive
 * children included, for bluer, glossier copies.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    internal static class IceLook
    {
        /// <summary>
        /// One tinted copy per source material, shared by every renderer that uses it; a copy Unity
        /// has since destroyed is rebuilt.
        /// </summary>
        private static readonly Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
        private static readonly Color Ice = new Color(0.66f, 0.84f, 1f, 1f);

        internal static void Tint(GameObject go)
        {
            foreach(Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if(r is ParticleSystemRenderer) continue;
                Material[] mats = r.sharedMaterials;
                for(int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if(m == null) continue;
                    if(!copies.TryGetValue(m, out Material ice) || ice == null)
                    {
                        ice = new Material(m);
                        // Moves the colour 72% of the way to the ice blue; smoothness is raised to
                        // at least 0.7 and never lowered.
                        if(ice.HasProperty("_Color")) ice.SetColor("_Color", Color.Lerp(ice.GetColor("_Color"), Ice, 0.72f));
                        if(ice.HasProperty("_Glossiness")) ice.SetFloat("_Glossiness", Mathf.Max(ice.GetFloat("_Glossiness"), 0.7f));
                        copies[m] = ice;
                    }
                    mats[i] = ice;
                }
                // Assigned back because sharedMaterials returns a copy of the array.
                r.sharedMaterials = mats;
            }
        }
    }
}
