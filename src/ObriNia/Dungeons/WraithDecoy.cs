/*
 * A phantom figure for a MireWraith: Make builds a capsule-collided object at a slot facing the
 * centre, drawn either as an instance of MireWraith.PhantomPrefab or as the ghost mesh with a
 * WraithLook material. Update pulses its alpha, fades it in, and bobs the mesh. A strike arrives
 * through IDestructible.Damage, which calls Vanish and reports Index to the owner. Vanish sets
 * Gone, turns off the collider and plays the death effect, and Update then fades the phantom and
 * destroys it. Remove destroys it at once.
 */
using UnityEngine;

namespace ObriNia.Dungeons
{
    // A phantom figure standing about the hall. Struck, it vanishes and tells its owner
    // which one was hit; once gone it fades out and is destroyed.
    //
    public sealed class WraithDecoy : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// Owner receives Index on a strike; with no Owner, Damage ignores hits.
        /// </summary>
        internal MireWraith Owner;
        internal int Index;
        /// <summary>
        /// Gone is set once, by Vanish or Remove; after that, strikes are ignored and Update fades
        /// the phantom out.
        /// </summary>
        internal bool Gone;

        private Material material;
        private Renderer render;
        /// <summary>
        /// fade is 1 until Gone, then falls at 3 per second; shown rises from 0 at 2.5 per second,
        /// reaching full in 0.4 s.
        /// </summary>
        private float fade = 1f;
        private float shown;
        /// <summary>
        /// bodyRoot, bottom and scale are used only by the mesh fallback.
        /// </summary>
        private Transform bodyRoot;
        private float bottom;
        private float scale;
        private bool skinned;

        // a phantom out at its slot, facing the centre: the game's own ghost when there is
        // one, else the ghost mesh drawn see-through
        //
        internal static WraithDecoy Make(MireWraith owner, int index, Vector3 at,
                                         Vector3 centre, float radius, float height)
        {
            GameObject holder = new GameObject(Host.Id("TD_WraithPhantom") + index);
            holder.transform.position = at;
            Vector3 toward = centre - at;
            toward.y = 0f;
            // The facing is set only when the horizontal offset is over 0.1, so a phantom at the
            // centre never gets a zero look direction.
            if (toward.sqrMagnitude > 0.01f)
            {
                holder.transform.rotation = Quaternion.LookRotation(toward.normalized, Vector3.up);
            }

            int layer = LayerMask.NameToLayer("character_ghost");
            // NameToLayer returns -1 for an unknown layer, and then the default layer stays.
            if (layer >= 0)
            {
                holder.layer = layer;
            }

            CapsuleCollider collider = holder.AddComponent<CapsuleCollider>();
            // Direction 1 is the Y axis; the centre at half the height makes the capsule stand on
            // the holder's origin, for example height 2 gives centre 1.
            collider.direction = 1;
            collider.height = height;
            collider.radius = radius;
            collider.center = new Vector3(0f, height / 2f, 0f);

            WraithDecoy decoy = holder.AddComponent<WraithDecoy>();
            decoy.Owner = owner;
            decoy.Index = index;
            decoy.bottom = 0f;
            // The mesh is scaled to half the height: height 2 gives scale 1.
            decoy.scale = height / 2f;

            // the game's own ghost, standing; fall back to the ghost mesh
            if (MireWraith.PhantomPrefab != null)
            {
                GameObject foe = Object.Instantiate(MireWraith.PhantomPrefab, holder.transform, false);
                foe.name = "body";
                foe.transform.localPosition = Vector3.zero;
                foe.transform.localRotation = Quaternion.identity;

                DonorRig figure = foe.GetComponent<DonorRig>();
                if (figure != null && figure.Skin != null)
                {
                    figure.Skin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    figure.Skin.receiveShadows = false;
                    // Renderer.material gives this renderer its own material instance, so each
                    // phantom fades on its own.
                    decoy.material = figure.Skin.material;
                    decoy.render = figure.Skin;
                    decoy.skinned = true;

                    // each phantom starts its animation at its own point and keeps animating
                    // when off screen
                    //
                    Animator rig = figure.Animator;
                    if (rig != null)
                    {
                        rig.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                        // Stepping the animator by a random 0 to 2 seconds keeps phantoms from
                        // moving in step.
                        rig.Update(Random.value * 2f);
                    }
                }
            }

            // This branch is taken when there is no prefab, or the prefab has no DonorRig or skin.
            if (!decoy.skinned)
            {
                Mesh mesh = Models.Mesh("ghost");
                GameObject body = new GameObject("body");
                body.transform.SetParent(holder.transform, false);
                body.transform.localScale = Vector3.one * decoy.scale;
                body.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
                decoy.bodyRoot = body.transform;

                // Without the mesh, render stays null and Update does nothing.
                if (mesh != null)
                {
                    body.AddComponent<MeshFilter>().sharedMesh = mesh;

                    MeshRenderer drawn = body.AddComponent<MeshRenderer>();
                    drawn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    drawn.receiveShadows = false;
                    // A fresh material for each phantom, so their alphas stay separate.
                    decoy.material = WraithLook.NewMaterial();
                    drawn.sharedMaterial = decoy.material;
                    decoy.render = drawn;
                }
            }

            // the blink
            //
            Fx.Play("vfx_ghost_spawn", at + Vector3.up * 1.2f, Quaternion.identity, 3f, 1f, null);

            return decoy;
        }


        private void Update()
        {
            if (render == null)
            {
                return;
            }

            fade = Gone ? Mathf.MoveTowards(fade, 0f, Time.deltaTime * 3f) : 1f;
            shown = Mathf.MoveTowards(shown, 1f, Time.deltaTime * 2.5f);

            // The alpha pulses between 0.42 and 0.58, multiplied by the fade-in and the fade-out.
            float a = 0.5f + 0.08f * Mathf.Sin(Time.time * 2.4f);
            Color colour = WraithLook.Blue;
            colour.a = a * shown * fade;
            material.color = colour;

            if (bodyRoot != null)
            {
                // The mesh body bobs by up to 0.07 around bottom; skinned bodies are left to their
                // animation.
                bodyRoot.localPosition = new Vector3(
                    0f, bottom + 0.07f * Mathf.Sin(Time.time * 1.7f), 0f);
            }

            // At 3 per second, the fade reaches this threshold about a third of a second after
            // Vanish.
            if (Gone && fade <= 0.01f)
            {
                Object.Destroy(gameObject);
            }
        }

        // Struck: the collider goes off and the death effect plays; Update fades it out.
        //
        internal void Vanish()
        {
            // The guard stops repeated strikes from replaying the death effect.
            if (Gone)
            {
                return;
            }

            Gone = true;

            // Turning off the collider stops further hits while the phantom fades.
            Collider body = GetComponent<Collider>();
            if (body != null)
            {
                body.enabled = false;
            }

            Fx.Play("vfx_ghost_death", transform.position + Vector3.up * 1.2f, Quaternion.identity, 3f, 0.9f, null);
        }

        // torn down at once
        //
        internal void Remove()
        {
            // Gone is set first because Destroy takes effect at the end of the frame, so any
            // strike before then is ignored.
            Gone = true;
            Destroy(gameObject);
        }

        // --- the strike ---

        public void Damage(HitData hit)
        {
            if (Gone || Owner == null)
            {
                return;
            }

            // Vanish runs before the owner is told, so the phantom is already Gone when
            // PhantomStruck runs.
            Vanish();
            Fx.Play("sfx_ghost_hurt", transform.position + Vector3.up * 1.2f, Quaternion.identity, 3f, 1f, null);
            Owner.PhantomStruck(Index);
        }

        public DestructibleType GetDestructibleType()
        {
            return DestructibleType.Character;
        }
    }
}
