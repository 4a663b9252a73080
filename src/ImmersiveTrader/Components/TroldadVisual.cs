using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    ///     Dresses this trader as a troll: a scaled copy of the Troll prefab's
    ///     "Visual" is put under the shell, given the Troll's second level look,
    ///     and stripped to its look (transform, animator, renderers, mesh filters
    ///     and LOD group). The shell's other skinned bodies are switched off once
    ///     the copy is in.
    ///     <para>
    ///     Like <see cref="TraderNpcBreathing" /> / <see cref="TraderNpcIdle" />, a
    ///     plain <see cref="MonoBehaviour" /> on the shell (the game's AI never
    ///     sees it). Since the shell is only moved by its transform, the copy's
    ///     own <c>Animator</c> is fed a locomotion speed measured from that
    ///     movement, so his legs walk when he does.
    ///     </para>
    /// </summary>
    public sealed class TroldadVisual : MonoBehaviour
    {
        /// <summary>
        /// The same factor scales the copy and, in ShapeShell, the body capsule, so the two stay
        /// matched.
        /// </summary>
        internal const float Scale = 0.42f;
        private const int Level = 3;

        private const string ModelName = "Visual";
        private Animator _animator;
        private bool _hasGround;
        /// <summary>
        /// These stay false unless the controller has the parameter, so Update never sets a
        /// parameter the Animator lacks.
        /// </summary>
        private bool _hasSpeed;
        private Vector3 _last;
        private Transform _model;
        private float _speed;

        // The Troll's second level material, created once and shared by every
        // Troldad.
        private static Material _twoStars;

        private void Start()
        {
            // These are collected before the copy is added, so the copy is never among the bodies
            // switched off.
            var shells = new List<GameObject>();
            foreach (Transform child in transform)
            {
                if (child.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
                {
                    shells.Add(child.gameObject);
                }
            }

            var prefab = PrefabManager.Instance.GetPrefab("Troll");
            var source = prefab != null ? prefab.transform.Find(ModelName) : null;
            if (source == null)
            {
                Plugin.Log.LogWarning("Troldad: the Troll's model was not found, he keeps the plain trader body.");
                return;
            }

            // The source is switched off while it is copied, so the copy comes
            // out inactive and its components do not wake before it is stripped;
            // the source gets its own state back afterwards.
            GameObject copy = null;

            try
            {
                bool queried = source.gameObject.activeSelf;
                source.gameObject.SetActive(false);
                try
                {
                    copy = Instantiate(source.gameObject, transform);
                }
                finally
                {
                    source.gameObject.SetActive(queried);
                }

                copy.name = "Visual_Troll";
                // The offset is scaled too, so the copy sits where a Troll of this size would.
                copy.transform.localPosition = source.localPosition * Scale;
                copy.transform.localRotation = source.localRotation;
                copy.transform.localScale = source.localScale * Scale;

                // Give the copy the Troll's second level look; the forest trolls
                // keep their own.
                TwoStars(copy);

                // Strip the copy to its look: everything but the transforms,
                // animators, renderers, mesh filters and LOD groups goes, so none
                // of the forest troll's gameplay components run on him.
                foreach (var component in copy.GetComponentsInChildren<Component>(true))
                {
                    if (component is
                            Transform or Animator or Renderer or MeshFilter or
                            LODGroup)
                    {
                        continue;
                    }

                    // Immediate rather than deferred, so nothing stripped is still there to wake
                    // when the copy is switched on below.
                    DestroyImmediate(component);
                }

                // Put the shell's original bodies away -- the copy is what is shown.
                foreach (var shell in shells)
                {
                    shell.SetActive(false);
                }

                foreach (var shell in shells)
                {
                    // Only the copy ends up carrying the name "Visual" under the shell.
                    if (shell.name == ModelName)
                    {
                        shell.name = "ShellVisual";
                    }
                }

                // Named and switched on last, once it is stripped.
                copy.name = ModelName;
                copy.SetActive(true);

                _model = copy.transform;

                // The copy's own Animator: the shell's transform movement is what
                // moves him, so root motion is off, and animation events are off
                // as their receivers are not on the copy. Speed and the ground
                // flag are only fed where the controller has them.
                _animator = copy.GetComponentInChildren<Animator>(true);
                if (_animator != null)
                {
                    _animator.applyRootMotion = false;
                    _animator.fireEvents = false;
                    foreach (var param in _animator.parameters)
                    {
                        if (param.name == "forward_speed")
                        {
                            _hasSpeed = true;
                        }
                        else if (param.name == "onGround")
                        {
                            _hasGround = true;
                        }
                    }

                    if (_hasGround)
                    {
                        _animator.SetBool("onGround", true);
                    }
                }

                // Starting from the current position keeps the first measured speed from being
                // taken from the origin.
                _last = transform.position;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Troldad: the Troll look failed, he keeps the plain trader body: {e}");
                if (copy != null)
                {
                    // If the copy was made, it goes and the original bodies come back.
                    Destroy(copy);
                }

                foreach (var shell in shells)
                {
                    shell.SetActive(true);
                }
            }
        }

        // Apply the Troll's second level to the copy: its scale, its
        // hue/saturation/value and emissive colour on the main renderer's first
        // material, and its swap of the base object for the level's own.
        private static void TwoStars(GameObject copy)
        {
            var effects = copy.GetComponentInChildren<LevelEffects>(true);
            // Index 1 is the second level, so at least two setups are needed.
            if (effects == null || effects.m_levelSetups.Count < 2)
            {
                return;
            }

            var setup = effects.m_levelSetups[1];
            // This multiplies on top of Scale, so the final size is Scale × the level's scale.
            effects.transform.localScale *= setup.m_scale;

            var render = effects.m_mainRender;
            if (render != null)
            {
                // The getter returns a copy of the array, so the change only takes effect once it
                // is assigned back.
                var materials = render.sharedMaterials;
                if (_twoStars == null)
                {
                    // A new material, so the Troll prefab's shared material is left unchanged.
                    _twoStars = new Material(materials[0]);
                    _twoStars.SetFloat("_Hue", setup.m_hue);
                    _twoStars.SetFloat("_Saturation", setup.m_saturation);
                    _twoStars.SetFloat("_Value", setup.m_value);
                    if (setup.m_setEmissiveColor)
                    {
                        _twoStars.SetColor("_EmissionColor", setup.m_emissiveColor);
                    }
                }

                materials[0] = _twoStars;
                render.sharedMaterials = materials;
            }

            if (effects.m_baseEnableObject != null)
            {
                effects.m_baseEnableObject.SetActive(false);
            }

            if (setup.m_enableObject != null)
            {
                setup.m_enableObject.SetActive(true);
            }
        }

        // Feed the copy's animator the shell's flat speed, measured as
        // distance over deltaTime and eased so it does not twitch when he
        // stops, and keep `onGround` true.
        private void Update()
        {
            if (_model == null || _animator == null || Time.deltaTime <= 0f)
            {
                return;
            }

            var now = transform.position;
            var delta = now - _last;
            _last = now;
            delta.y = 0;

            // A jump this big is a relocation rather than walking, so it does
            // not count as speed.
            var target = delta.magnitude > 1f ? 0f : delta.magnitude / Time.deltaTime;
            // The easing factor is 8 × deltaTime; at 60 fps that closes about 13% of the gap each
            // frame.
            _speed = Mathf.Lerp(_speed, target, Mathf.Clamp01(Time.deltaTime * 8f));
            if (_hasSpeed)
            {
                _animator.SetFloat("forward_speed", _speed);
            }

            if (_hasGround)
            {
                _animator.SetBool("onGround", true);
            }
        }

        /// <summary>
        ///     Make the shell's body capsule match the scaled Troll's, switch
        ///     off the shell's other colliders, and put a <c>ZSyncTransform</c>
        ///     on the root so his movement replicates to other clients.
        /// </summary>
        internal static void ShapeShell(GameObject shell)
        {
            var prefab = PrefabManager.Instance.GetPrefab("Troll");
            var capsule = prefab != null ? prefab.GetComponent<CapsuleCollider>() : null;
            var c = shell.GetComponent<CapsuleCollider>();
            // If either capsule is missing, nothing is resized and no other collider is switched
            // off.
            if (capsule != null && c != null)
            {
                // Scaled by the copy's own factor.
                c.radius = capsule.radius * Scale;
                c.height = capsule.height * Scale;
                c.center = capsule.center * Scale;

                // Only the body capsule stays on.
                foreach (var extra in shell.GetComponentsInChildren<Collider>(true))
                {
                    if (extra != c)
                    {
                        extra.enabled = false;
                    }
                }
            }
            else
            {
                Plugin.Log.LogWarning("Troldad: the body shape could not be set, he keeps the plain trader's.");
            }

            // Not added if one is already there.
            if (shell.GetComponent<ZSyncTransform>() == null)
            {
                shell.AddComponent<ZSyncTransform>();
            }
        }
    }
}
