using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// A bundle built outside the game carries stand-in shaders that draw nothing; the pieces' materials
    /// are pointed at the game's shaders of the same name, and those the game lacks at its piece shader.
    /// </summary>
    internal static class PieceShaders
    {
        private static readonly HashSet<Material> unmatched = new HashSet<Material>();

        internal static void Replace(GameObject prefab)
        {
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null || m.shader == null) continue;
                    Shader game = Shader.Find(m.shader.name);
                    if (game != null) m.shader = game;
                    else unmatched.Add(m);
                }
        }

        /// <summary>Once every piece is replaced: the materials whose shader the game has not get its piece shader.</summary>
        internal static void RunMaterialFix()
        {
            Shader piece = Shader.Find("Custom/Piece");
            int n = 0;
            foreach (Material m in unmatched)
                if (m != null && piece != null) { m.shader = piece; n++; }
            if (unmatched.Count > 0) Host.Log.LogInfo("IT dung pieces: " + n + " of " + unmatched.Count + " material(s) without a game shader got Custom/Piece.");
            unmatched.Clear();
        }
    }
}
