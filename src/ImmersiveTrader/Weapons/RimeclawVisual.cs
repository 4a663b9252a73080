/*
 * Reskins a glove prefab with an embedded fur texture and returns the inventory icon as a sprite.
 * Apply gathers the skinned renderers under attach_skin and the mesh renderers under attach, and
 * swaps each textured material for a white-tinted copy carrying the new texture. It then loads the
 * icon. LoadTexture reads both images from the assembly's embedded resources.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ImmersiveTrader.Weapons {
    internal static class RimeclawVisual {
        internal static Sprite Apply(GameObject prefab) {
            Transform skin = prefab.transform.Find("attach_skin");
            if (skin == null || skin.GetComponentInChildren<SkinnedMeshRenderer>(true) == null)
                throw new InvalidOperationException("The original Bjorn gloves are missing.");

            Texture2D fur = LoadTexture("RimeclawPaws.bjorn.png", "Rimeclaw Bjorn fur and ice", true);
            // One copy per original material, so renderers that shared a material also share its
            // replacement.
            var replacements = new System.Collections.Generic.Dictionary<Material, Material>();
            Transform horns = prefab.transform.Find("attach");
            var renderers = new System.Collections.Generic.List<Renderer>(skin.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            if (horns != null) renderers.AddRange(horns.GetComponentsInChildren<MeshRenderer>(true));
            foreach (Renderer renderer in renderers) {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++) {
                    Material original = materials[i];
                    // Materials without a main texture are left as they are.
                    if (original == null || !original.HasProperty("_MainTex")) continue;
                    Material replacement;
                    if (!replacements.TryGetValue(original, out replacement)) {
                        replacement = new Material(original) { name = "Rimeclaw " + original.name };
                        replacement.SetTexture("_MainTex", fur);
                        if (replacement.HasProperty("_Color")) replacement.SetColor("_Color", Color.white);
                        replacements.Add(original, replacement);
                    }
                    materials[i] = replacement;
                }
                // sharedMaterials hands back a copy of the array, so the edited array has to be
                // written back.
                renderer.sharedMaterials = materials;
            }
            // On a run without a graphics device (GraphicsDeviceType.Null), replacing no material
            // is accepted; otherwise it is an error.
            if (replacements.Count == 0 && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                throw new InvalidOperationException("Bjorn's glove material was not found.");

            Texture2D icon = LoadTexture("RimeclawPaws.icon.png", "Rimeclaw Paws inventory", false);
            // The sprite covers the whole image, with a centred pivot and 100 pixels per unit.
            return Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f), 100f);
        }

        private static Texture2D LoadTexture(string file, string name, bool mipmaps) {
            // The 2×2 size is only a starting size; LoadImage resizes the texture to the decoded
            // image.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps) { name = name };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = mipmaps ? FilterMode.Trilinear : FilterMode.Bilinear;
            // A missing resource yields a null stream, which the ?? turns into a
            // FileNotFoundException naming the file.
            using (Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ImmersiveTrader.Armor.assets." + file) ??
                throw new FileNotFoundException("Missing Rimeclaw asset", file))
            using (var data = new MemoryStream()) {
                stream.CopyTo(data);
                // Passing false keeps the pixel data readable after the upload.
                if (!texture.LoadImage(data.ToArray(), false))
                    throw new InvalidDataException("Rimeclaw texture could not be decoded: " + file);
            }
            return texture;
        }
    }
}
