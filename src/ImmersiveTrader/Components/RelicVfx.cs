using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Components;

/// Opaque, Unity-cloned vanilla particle rigs. No custom shader/texture object,
/// no semantic component, and no optional-mod prefab dependency.
public sealed class RelicVfx : MonoBehaviour
{
    public string ItemId = "";

    private void Start()
    {
        // No graphics device means a headless instance, so no effects are built.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            return;
        }

        var relic = RelicCatalog.Find(ItemId);
        if (relic == null || relic.Kind == RelicKind.None)
        {
            return;
        }

        try
        {
            var isCore = relic.Kind == RelicKind.Core;
            // Persistent native emitters, installed as direct inactive clones
            // of Valheim's own effect assets. We instantiate the effect
            // children and keep only their ParticleSystems; no semantic
            // component and no mod-authored shader/texture. `HitSparks` gives
            // native white sparks; the health-potion effect gives native,
            // pale curved ribbons.
            var effect = isCore ? "vfx_Potion_health_medium" : "vfx_HitSparks";
            // The scene lookup is tried first and falls back when ZNetScene is not ready yet.
            var template = ZNetScene.instance != null ?
                ZNetScene.instance.GetPrefab(effect) : null;
            if (template == null)
            {
                // PrefabManager can resolve vanilla effects/items while the
                // scene has not yet indexed arbitrary prefab names.
                template = PrefabManager.Instance.GetPrefab(effect);
                if (template == null && isCore)
                {
                    // Last resort for core relics: find the effect in the start effects of the
                    // health mead's status effect.
                    var hp = ObjectDB.instance?.GetItemPrefab("MeadHealthMedium");
                    var status = hp == null ?
                        null : hp.GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect;
                    template = status?.m_startEffects.m_effectPrefabs
                        .FirstOrDefault(x => x.m_prefab != null && x.m_prefab.name == effect)?.m_prefab;
                }
            }
            if (template == null)
            {
                throw new InvalidOperationException("Missing native effect " + effect);
            }

            // Look for the model directly, then under the attach node.
            var modelHost = transform.Find(relic.Asset) ??
                transform.Find("attach/" + relic.Asset);
            if (modelHost == null)
            {
                throw new InvalidOperationException(
                    "Missing relic visual " + relic.Asset);
            }
            // Definition colours are used as they are, without sRGB conversion.
            var hex = RelicCatalog.ColorHex(relic);
            // Reads the colour as 0xRRGGBB; for example 0xFF8000 gives (1, 0.502, 0).
            var tint = new Color(
                ((hex >> 16) & 255) / 255f,
                ((hex >> 8) & 255) / 255f,
                (hex & 255) / 255f);
            // Bounds are in the model's local space, matching the root's local placement in
            // Attach.
            var relicBounds = modelHost.GetComponent<MeshFilter>()
                .sharedMesh.bounds;

            RelicParticles.Attach(modelHost, template, tint, isCore, relicBounds);
        }
        catch (Exception exception)
        {
            // Any failure is logged and leaves the relic without effects, so the object itself
            // still loads.
            Plugin.Log.LogWarning("Relic VFX " + ItemId + ": " +
                exception.Message);
        }
    }
}
