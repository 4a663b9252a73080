/*
 * Adds up the triangle counts for the male body, the female body and the ground across every piece
 * in the data, and throws if any of the three totals exceeds the budget.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    internal static class ArmorLowBudget
    {
        internal static void Validate(AssetBundle bundle, JObject data, int budget)
        {
            int male = 0, female = 0, ground = 0;
            foreach (JObject piece in (JArray)data["pieces"])
            {
                GameObject root = bundle.LoadAsset<GameObject>((string)piece["id"] + "_visual");
                // Each piece needs an asset named "<id>_visual" with a "log" child mesh. The
                // triangle count is the index count divided by three.
                ground += root.transform.Find("log").GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3;
                Transform attach = root.transform.Find("attach");
                if (attach != null)
                {
                    // A rigid attach mesh is worn by both bodies, so its triangles count toward
                    // both totals.
                    int n = attach.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3;
                    male += n;
                    female += n;
                }
                foreach (SkinnedMeshRenderer r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    int n = r.sharedMesh.triangles.Length / 3;
                    // Any skinned renderer not named "male" counts toward the female total.
                    if (r.name == "male")
                        male += n;
                    else
                        female += n;
                }
            }
            if (male > budget || female > budget || ground > budget)
                throw new InvalidOperationException("Low-poly complete-set budget exceeded: " + male + "/" + female + "/" + ground + " > " + budget);
        }
    }
}
