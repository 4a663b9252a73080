/*
 * Replaces a shell item's inherited look with a small model built from sphere primitives. Attach
 * hides the prefab's renderers and picks a shader once, caching it in a static field shared by
 * every call. It then builds a root child holding the common body plus tier decorations, each made
 * by Part with a material from Mat. If no shader is found, Restore turns the renderers back on;
 * otherwise the prefab goes to WorldItemPhysics.Setup.
 */
using UnityEngine;

namespace ImmersiveTrader;

// Small cartoon shell item models, shown on the ground and when held: a
// sphere-built shell body with lip, spires and opening. Tier character lives
// in tint and marks (all primitives, palette per tier):
//   Reef — sandy tan, algae frills and one barnacle bump (crusted)
//   Deep — deep blue-violet with small glowing points and a dim point light
//   Pearl — near-white with a soft pink rim, one bright pearl set proud
internal static class ShellWorldModel
{
    /// <summary>
    /// Null until the first Attach; Mat reads it, so it must be set before any material is made.
    /// </summary>
    private static Shader shader;

    /// <summary>
    /// Hides the base item's renderers and builds the shell from primitives
    /// under a single root, then sets up the world-item physics. Without a
    /// usable shader the base model is kept.
    /// </summary>
    internal static void Attach(GameObject prefab, ShellItems.Tier tier)
    {
        // Includes inactive children; this runs before the shader check, which is why the failure
        // path has to undo it.
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;

        // Found once and reused for every later tier; the fallback is tried only when Standard is
        // not found.
        shader ??= Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
        if (shader == null)
        {
            Plugin.Log.LogWarning("Shell world model: shader unavailable; keeping base model.");
            Restore(prefab);
            return;
        }

        // Body colour, opening colour and glossiness per tier; anything that is not Reef or Deep
        // falls to the Pearl palette.
        var (body, opening, smooth) = tier switch
        {
            ShellItems.Tier.Reef => (new Color(0.80f, 0.68f, 0.50f), new Color(0.72f, 0.44f, 0.42f), 0.25f),
            ShellItems.Tier.Deep => (new Color(0.24f, 0.23f, 0.36f), new Color(0.30f, 0.27f, 0.42f), 0.55f),
            _ => (new Color(0.94f, 0.85f, 0.82f), new Color(0.88f, 0.72f, 0.70f), 0.50f)
        };
        Material bodyMat = Mat("ImmersiveTrader_ShellBody_" + tier, body, smooth);
        Material openingMat = Mat("ImmersiveTrader_ShellOpening_" + tier, opening, smooth + 0.1f);

        var root = new GameObject("ImmersiveTrader_ShellWorld");
        root.transform.SetParent(prefab.transform, false);
        // Part positions below are in this root's space, so they are scaled by 1.15 and lifted
        // 0.045: the body's 0.05 offset ends about 0.10 above the prefab origin. The root's name
        // is passed again to WorldItemPhysics.Setup.
        root.transform.localPosition = new Vector3(0f, 0.045f, 0f);
        root.transform.localScale = Vector3.one * 1.15f;

        Part(root, PrimitiveType.Sphere, "ShellBody", new Vector3(0f, 0.05f, 0f), new Vector3(0f, 20f, 0f),
             new Vector3(0.28f, 0.14f, 0.20f), bodyMat);
        Part(root, PrimitiveType.Sphere, "ShellLip", new Vector3(0.12f, 0.04f, 0.02f), new Vector3(0f, 20f, 10f),
             new Vector3(0.20f, 0.10f, 0.16f), bodyMat);
        Part(root, PrimitiveType.Sphere, "ShellSpire1", new Vector3(-0.14f, 0.07f, -0.05f), Vector3.zero,
             new Vector3(0.11f, 0.09f, 0.10f), bodyMat);
        Part(root, PrimitiveType.Sphere, "ShellSpire2", new Vector3(-0.19f, 0.10f, -0.08f), Vector3.zero,
             new Vector3(0.075f, 0.065f, 0.065f), bodyMat);
        Part(root, PrimitiveType.Sphere, "ShellSpire3", new Vector3(-0.225f, 0.125f, -0.105f), Vector3.zero,
             new Vector3(0.045f, 0.04f, 0.04f), bodyMat);
        // Squashed to 0.02 in Y and tipped 80° about X, so the thin oval faces roughly along Z.
        Part(root, PrimitiveType.Sphere, "ShellOpening", new Vector3(0.03f, 0.025f, 0.085f), new Vector3(80f, 0f, 0f),
             new Vector3(0.17f, 0.02f, 0.10f), openingMat);

        switch (tier)
        {
            case ShellItems.Tier.Reef:
                Material algaeMat = Mat("ImmersiveTrader_ShellAlgae", new Color(0.30f, 0.48f, 0.20f), 0.10f);
                Part(root, PrimitiveType.Sphere, "ShellAlgae1", new Vector3(0.08f, 0.11f, 0.05f), Vector3.zero,
                     new Vector3(0.045f, 0.03f, 0.04f), algaeMat);
                Part(root, PrimitiveType.Sphere, "ShellAlgae2", new Vector3(-0.02f, 0.10f, -0.08f), Vector3.zero,
                     new Vector3(0.035f, 0.025f, 0.03f), algaeMat);
                Material barnacleMat = Mat("ImmersiveTrader_ShellBarnacle", new Color(0.72f, 0.70f, 0.60f), 0.10f);
                Part(root, PrimitiveType.Sphere, "ShellBarnacle", new Vector3(0.15f, 0.08f, -0.02f), Vector3.zero,
                     new Vector3(0.03f, 0.025f, 0.03f), barnacleMat);
                break;
            case ShellItems.Tier.Deep:
                Color glow = new Color(0.55f, 0.92f, 1f);
                Material glowMat = Mat("ImmersiveTrader_ShellGlow", glow, 0.60f);
                // Scaling by 1.8 pushes the emission above 1 (blue 1.8, green about 1.66), so the
                // dots glow rather than merely look pale.
                Emit(glowMat, glow * 1.8f);
                Part(root, PrimitiveType.Sphere, "ShellGlow1", new Vector3(0.10f, 0.09f, 0.04f), Vector3.zero,
                     new Vector3(0.018f, 0.018f, 0.018f), glowMat);
                Part(root, PrimitiveType.Sphere, "ShellGlow2", new Vector3(-0.03f, 0.10f, -0.06f), Vector3.zero,
                     new Vector3(0.015f, 0.015f, 0.015f), glowMat);
                Part(root, PrimitiveType.Sphere, "ShellGlow3", new Vector3(0.16f, 0.06f, -0.01f), Vector3.zero,
                     new Vector3(0.015f, 0.015f, 0.015f), glowMat);

                // Deep Sea Shell: a tiny seafoam glow that reads as 'lit from
                // within' — one dim point light on a tiny object.
                var lightObject = new GameObject("ShellGlowLight");
                lightObject.transform.SetParent(root.transform, false);
                lightObject.transform.localPosition = new Vector3(0.08f, 0.15f, 0f);
                var point = lightObject.AddComponent<Light>();
                point.type = LightType.Point;
                point.color = glow;
                point.range = 2.4f;
                point.intensity = 1.4f;
                point.shadows = LightShadows.None;
                // No shadows and forced per-pixel lighting keep this 2.4 m glow from being dropped
                // to cheaper vertex lighting.
                point.renderMode = LightRenderMode.ForcePixel;
                break;
            default:
                Material pearlMat = Mat("ImmersiveTrader_ShellPearl", new Color(0.97f, 0.96f, 0.94f), 0.85f);
                Emit(pearlMat, new Color(0.60f, 0.60f, 0.58f));
                Part(root, PrimitiveType.Sphere, "ShellPearl", new Vector3(0.03f, 0.045f, 0.10f), Vector3.zero,
                     new Vector3(0.05f, 0.05f, 0.05f), pearlMat);
                break;
        }

        // Runs last, after every part exists and its collider has been removed.
        WorldItemPhysics.Setup(prefab, new Vector3(0.55f, 0.30f, 0.45f), 0.05f,
                               "ImmersiveTrader_ShellWorld", 0f);
    }

    private static void Emit(Material m, Color color)
    {
        // Shaders without an emission colour property are left as they are, so those parts simply
        // do not glow.
        if (!m.HasProperty("_EmissionColor"))
            return;
        // In the Standard shader, both the keyword and the realtime-emissive flag are needed
        // before _EmissionColor has any visible effect.
        m.EnableKeyword("_EMISSION");
        m.globalIlluminationFlags = UnityEngine.MaterialGlobalIlluminationFlags.RealtimeEmissive;
        m.SetColor("_EmissionColor", color);
    }

    private static Material Mat(string name, Color color, float smoothness, float metallic = 0f)
    {
        var m = new Material(shader) { name = name, color = color };
        // Each property is set only if the shader has it, so the fallback shader still yields a
        // plain tinted material.
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        return m;
    }

    private static void Part(GameObject root, PrimitiveType type, string name, Vector3 position,
                             Vector3 euler, Vector3 scale, Material material)
    {
        // Primitives come with a collider, which is removed below so the decorative parts add no
        // collision of their own.
        GameObject part = GameObject.CreatePrimitive(type);
        part.name = name;
        part.transform.SetParent(root.transform, false);
        part.transform.localPosition = position;
        part.transform.localRotation = Quaternion.Euler(euler);
        part.transform.localScale = scale;
        var renderer = part.GetComponent<Renderer>();
        if (renderer != null)
            renderer.sharedMaterial = material;
        var collider = part.GetComponent<Collider>();
        if (collider != null)
            Object.DestroyImmediate(collider);
    }

    private static void Restore(GameObject prefab)
    {
        // Turns on every renderer found, whatever its state was before Attach.
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = true;
    }
}
