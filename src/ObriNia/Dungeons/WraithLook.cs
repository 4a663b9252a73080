using UnityEngine;

namespace ObriNia.Dungeons
{
    // The wraith's look: a ghost drawn see-through, and the tints it is drawn in.
    //
    internal static class WraithLook
    {
        private static Shader shader;
        private static Material line;

        // --- a see-through shader ------------------------------------------

        // The first of a few common see-through shaders that the game has, found once and
        // kept; logs which one was picked.
        //
        private static Shader Pick()
        {
            // Kept after the first success, so the lookup runs once; while none is found it is
            // tried again on every call.
            if (shader != null)
            {
                return shader;
            }

            // Tried in this order and the first found wins; the log line names which one it was.
            foreach (string name in new[] { "Sprites/Default", "UI/Default", "Unlit/Transparent" })
            {
                shader = Shader.Find(name);

                if (shader != null)
                {
                    Host.Log.LogInfo("IT dung wraith: the see-through shader is " + name + ".");

                    return shader;
                }
            }

            Host.Log.LogWarning("IT dung wraith: no see-through shader found.");

            // Null here when none of the names resolved.
            return shader;
        }

        // a fresh material off the shader above
        //
        internal static Material NewMaterial()
        {
            // Every decoy gets its own material so each can fade on its own.
            Material material = new Material(Pick()) { name = "IT dung wraith" };
            // Without the texture the material keeps the shader's plain default.
            Texture2D texture = Models.SmoothTexture("ghost");
            if (texture != null)
            {
                material.mainTexture = texture;
            }

            return material;
        }

        internal static Material LineMaterial()
        {
            // One line material shared by every caller, made on first use.
            if (line == null)
            {
                line = new Material(Pick()) { name = "IT dung wraith line" };
            }

            return line;
        }

        // the tints the wraith is drawn in
        //
        internal static readonly Color Normal = new Color(1.15f, 1.15f, 1.25f, 1f);
        /// <summary>
        /// Channels above 1 push the tint past white, which is how the glow reads brighter than
        /// Normal.
        /// </summary>
        internal static readonly Color Glow = new Color(1.9f, 2.3f, 3.2f, 1f);
        internal static readonly Color Blue = new Color(0.42f, 0.8f, 1.9f, 1f);
        internal static readonly Color Frost = new Color(1.1f, 1.8f, 2.6f, 1f);
    }
}
