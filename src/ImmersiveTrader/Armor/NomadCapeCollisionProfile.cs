/*
 * Gives a worn cape extra room from the body by cloning the character's cloth colliders, enlarging
 * the copies, and adding them to every active MagicaCloth under the character. Setup happens
 * lazily in LateUpdate: first the scope and source colliders, then the copies (made once), then
 * attachment to each cloth that has not been handled yet. Cleanup removes the copies from those
 * cloths and destroys them when the component is disabled or destroyed. Because both lists are
 * cleared, the next LateUpdate rebuilds everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Armor;

public sealed class NomadCapeCollisionProfile : MonoBehaviour
{
    private readonly List<MagicaCloth2.ColliderComponent> copies = new();
    private readonly HashSet<MagicaCloth2.MagicaCloth> attached = new();
    private Transform scope;
    private MagicaCloth2.ColliderComponent[] sources;

    public void Configure(Transform characterScope, IEnumerable<MagicaCloth2.ColliderComponent> bodyColliders)
    {
        scope = characterScope;
        // Null entries are dropped when the array is built, so later loops only meet colliders
        // destroyed after this call.
        sources = bodyColliders.Where(c => c != null).ToArray();
    }

    private void LateUpdate()
    {
        // Without an explicit Configure call, the nearest parent VisEquipment supplies both the
        // scope and its cloth colliders.
        if (scope == null)
        {
            var equipment = GetComponentInParent<VisEquipment>();
            if (equipment == null) return;
            Configure(equipment.transform, equipment.m_clothColliders);
        }
        var skinned = GetComponentInChildren<SkinnedMeshRenderer>(true);
        // Work waits until the cape's skinned renderer has exactly 53 bones and a root bone.
        if (skinned == null || skinned.bones.Length != 53 || skinned.rootBone == null) return;
        var cloths = scope.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true)
            .Where(c => c != null && c.isActiveAndEnabled && c.IsValid()).ToArray();
        if (cloths.Length == 0) return;
        if (copies.Count == 0)
            foreach (var source in sources)
            {
                if (source == null) continue;
                // Each copy is created beside its source under the same parent, so it follows the
                // same bone.
                var go = Instantiate(source.gameObject, source.transform.parent, false);
                go.name = "Nomad cape clearance";
                var copy = go.GetComponent<MagicaCloth2.ColliderComponent>();
                var scale = Mathf.Abs(copy.GetScale());
                // Near-zero scales are dropped to avoid dividing by almost nothing below.
                if (scale < 1e-5f)
                {
                    Destroy(go);
                    continue;
                }
                // Colliders under a parent whose name starts with "Spine" get 0.07 of clearance
                // and others get 0.16, divided by the scale. For example, at scale 2 a spine
                // collider grows by 0.035.
                var clearance = (source.transform.parent != null && source.transform.parent.name.StartsWith("Spine", StringComparison.Ordinal) ? 0.07f : 0.16f) / scale;
                var size = copy.GetSize();
                // Capsules grow in their first two size values and keep the third; spheres grow
                // only in x. Any other collider type is discarded.
                if (copy is MagicaCloth2.MagicaCapsuleCollider capsule)
                    capsule.SetSize(size.x + clearance, size.y + clearance, size.z);
                else if (copy is MagicaCloth2.MagicaSphereCollider)
                    copy.SetSizeX(size.x + clearance);
                else
                {
                    Destroy(go);
                    continue;
                }
                copy.UpdateParameters();
                copies.Add(copy);
            }
        foreach (var cloth in cloths)
        {
            if (attached.Contains(cloth)) continue;
            // A new list is assigned rather than editing the existing one, then SetParameterChange
            // signals the cloth to pick it up. The attached set keeps each cloth from being
            // handled twice.
            var colliders = new List<MagicaCloth2.ColliderComponent>(cloth.SerializeData.colliderCollisionConstraint.colliderList);
            foreach (var copy in copies)
                if (!colliders.Contains(copy)) colliders.Add(copy);
            cloth.SerializeData.colliderCollisionConstraint.colliderList = colliders;
            cloth.SetParameterChange();
            attached.Add(cloth);
        }
    }

    private void OnDisable() => Cleanup();
    private void OnDestroy() => Cleanup();

    private void Cleanup()
    {
        foreach (var cloth in attached)
        {
            if (cloth == null || !cloth.IsValid()) continue;
            // Only the copies and destroyed entries are filtered out, so the cloth's own colliders
            // stay in place.
            cloth.SerializeData.colliderCollisionConstraint.colliderList = new List<MagicaCloth2.ColliderComponent>(
                cloth.SerializeData.colliderCollisionConstraint.colliderList.Where(c => c != null && !copies.Contains(c)));
            cloth.SetParameterChange();
        }
        foreach (var copy in copies)
            if (copy != null) Destroy(copy.gameObject);
        copies.Clear();
        attached.Clear();
    }
}
