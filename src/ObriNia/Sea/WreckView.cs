using System;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// The wrecked ship of a site, laid out from the game's own shipwreck pieces.
    ///
    /// Each piece is the game's prefab with its scripts and its physics removed, so it is only a thing to
    /// look at: it is not indexed in the world and cannot be taken.
    /// </summary>
    internal sealed class WreckView : MonoBehaviour
    {
        /// <summary>
        /// Where a wreck is: at the site, at the water's level.
        /// </summary>
        internal static WreckView Create(SeaSite site)
        {
            // The site's Y is not used: a wreck always starts at the water's level.
            var go = new GameObject("SeaWreck " + site.Index)
            {
                transform = { position = new Vector3(site.Pos.x, SeaWater.Level, site.Pos.z) }
            };
            WreckView view = go.AddComponent<WreckView>();

            try
            {
                // If building fails partway, the view is still returned, holding whatever pieces
                // were made before the failure.
                view.Build(site);
            }
            catch (Exception e)
            {
                SeaLog.Warn("wreck: " + e);
            }

            return view;
        }

        /// <summary>
        /// Inactive and kept across scenes: the pieces are made under it, so their scripts do not wake before
        /// they are removed.
        /// </summary>
        private static GameObject holder;

        /// <summary>
        /// Lean and distance are read with Convert.ToSingle, so each entry must keep its prefab
        /// name first, then the lean, then the distance.
        /// </summary>
        private static readonly object[][] Parts =
        {
            // Each piece: its prefab, how far it leans, and how far from the middle it lies.
            new object[] { "shipwreck_karve_bottomboards", 6f, 3f },

            new object[] { "shipwreck_vikingship_front", 12f, 7f },
            new object[] { "shipwreck_vikingship_frontpiece", 20f, 10f },

            new object[] { "shipwreck_karve_dragonhead", 25f, 9f },

            // The mast lies on its side.
            new object[] { "shipwreck_vikingship_mast1", 82f, 6f },

            new object[] { "shipwreck_vikingship_rear", 10f, 12f },
        };

        private void Build(SeaSite site)
        {
            ZNetScene scene = ZNetScene.instance;
            if (holder == null)
            {
                holder = new GameObject("SeaWreckHolder");
                holder.SetActive(false);
                // The holder lives across scene loads and is made again only if it has been
                // destroyed.
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }

            // The seed depends only on the site's index, so a given site is laid out the same way
            // every time and on every client.
            var rng = new System.Random(site.Index * 977 + 13);
            int made = 0;
            for (int i = 0; i < Parts.Length; i++)
            {
                string name = (string)Parts[i][0];
                // The scene is not checked for null here, so Build expects ZNetScene to exist
                // already.
                GameObject prefab = scene.GetPrefab(name);
                if (prefab == null)
                {
                    // A game version without the piece leaves a wreck that lacks it.
                    SeaLog.Limited("sea.wreck." + name, "wreck: the game has no " + name + ": the wreck lacks that piece.");
                    continue;
                }

                GameObject piece = UnityEngine.Object.Instantiate(prefab, holder.transform);

                // The game's own scripts go, in a few passes for those that depend on each other, and the
                // rigidbodies with them.
                for (int pass = 0; pass < 4; pass++)
                {
                    MonoBehaviour[] scripts = piece.GetComponentsInChildren<MonoBehaviour>(true);
                    if (scripts.Length == 0)
                    {
                        break;
                    }

                    foreach (MonoBehaviour script in scripts)
                    {
                        if (script != null)
                        {
                            UnityEngine.Object.DestroyImmediate(script);
                        }
                    }
                }

                // The rigidbodies go after the scripts, so no script is left that still needs one.
                foreach (Rigidbody body in piece.GetComponentsInChildren<Rigidbody>(true))
                {
                    UnityEngine.Object.DestroyImmediate(body);
                }

                IslandBuilder.StripWinter(piece);

                var position = new Vector3();
                // Pieces are spread evenly around a circle, each with a random shift of up to 0.9
                // rad; example: with 6 pieces, piece 2 lies at about 2.09 rad plus that shift.
                float angle = (float)i / Parts.Length * 6.2831853f + (float)rng.NextDouble() * 0.9f;
                // The distance is scaled by a random factor from 0.8 to 1.2 of the listed
                // distance.
                float distance = Convert.ToSingle(Parts[i][2]) * (0.8f + 0.4f * (float)rng.NextDouble());
                piece.transform.SetParent(transform, false);
                piece.transform.localPosition = new Vector3(
                    Mathf.Cos(angle) * distance,
                    0f,
                    Mathf.Sin(angle) * distance);

                float lean = Convert.ToSingle(Parts[i][1]);
                piece.transform.localRotation = Quaternion.Euler(
                    (float)(rng.NextDouble() * 2d - 1d) * lean * 0.5f,
                    (float)rng.NextDouble() * 360f,
                    (float)(rng.NextDouble() * 2d - 1d) * lean + (lean > 60f ? lean : 0f));

                // The renderers' bounds put the piece's middle at the water's level, half of it under the sea.
                Renderer[] renderers = piece.GetComponentsInChildren<Renderer>();
                if (renderers.Length > 0)
                {
                    Bounds bounds = renderers[0].bounds;
                    foreach (Renderer renderer in renderers)
                    {
                        bounds.Encapsulate(renderer.bounds);
                    }

                    // This takes the piece's bounds below the water by half its height: for bounds
                    // from y 28 to 32 with the water at 30, the result is 30 − 2 − 28 = 0.
                    position = new Vector3(0f, SeaWater.Level - bounds.size.y * 0.5f - bounds.min.y, 0f);
                    // The bounds are measured after the rotation is set, so the rotated shape is
                    // what sits half under the sea.
                    piece.transform.position += new Vector3(0f, position.y, 0f);
                }

                piece.AddComponent<WreckBob>();
                made++;
            }

            SeaLog.Info("wreck #" + site.Index + ": " + made + " piece(s) laid out.");
        }
    }
}
