/*
 * Builds a boiling-water particle effect at a chosen height. Create places an empty object, and
 * Build then adds six looping particle systems through Make. All of these systems share one soft
 * round sprite material, which is made once and reused. Stop turns off emission on every system so
 * that particles already in the air can finish, and then destroys the whole object after 3.5
 * seconds.
 */
using UnityEngine;

namespace ImmersiveTrader.Quests.Wyrm;

internal sealed class Boil : MonoBehaviour
{
  private ParticleSystem[] systems;
  private static Material material;

  internal static Boil Create(Vector3 center, float level)
  {
    var go = new GameObject("IT Boil");
    // The caller's y is replaced by level, so the effect sits at the given height whatever y the
    // center had.
    center.y = level;
    go.transform.position = center;
    var b = go.AddComponent<Boil>();
    b.Build();
    return b;
  }

  private static Material Sprite()
  {
    // Unity's object bool check makes this false once the material is destroyed, so the material
    // is built again. Otherwise every Boil shares the one instance.
    if (material) return material;
    const int s = 32;
    var t = new Texture2D(s, s, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
    for (var y = 0; y < s; y++)
      for (var x = 0; x < s; x++)
      {
        // This is the distance from the texture's center, scaled so 15.5 texels equals 1. The
        // corner texel (0,0) gives about 1.41, so its alpha clamps to 0.
        var d = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 15.5f;
        var f = Mathf.Clamp01(1 - d);
        // Smoothstep softens the edge: f=0.5 stays 0.5, and f=0.25 becomes about 0.156.
        f = f * f * (3 - 2 * f);
        t.SetPixel(x, y, new Color(1, 1, 1, f));
      }

    t.Apply();
    material = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Particles/Standard Unlit"))
    {
      name = "IT boil",
      mainTexture = t,
      renderQueue = 3200
    };
    return material;
  }

  private ParticleSystem Make(string name, float rate, float lifetime, float size, float speed, float gravity,
    float alpha, float radius, float lift)
  {
    var go = new GameObject(name);
    go.transform.SetParent(transform, false);
    go.transform.localPosition = new Vector3(0, lift, 0);
    // Turns the circle emitter so it lies flat in the horizontal plane.
    go.transform.localRotation = Quaternion.Euler(-90f, 0, 0);
    var ps = go.AddComponent<ParticleSystem>();
    var main = ps.main;
    main.loop = true;
    // Each range runs from 70 to 120 percent of the given value. For example, lifetime 1.2 gives
    // 0.84 to 1.44 seconds.
    main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * .7f, lifetime * 1.2f);
    main.startSpeed = new ParticleSystem.MinMaxCurve(speed * .6f, speed * 1.4f);
    main.startSize = new ParticleSystem.MinMaxCurve(size * .5f, size * 1.4f);
    main.startColor = new Color(.92f, .97f, 1f, alpha);
    main.gravityModifier = gravity;
    // In world space, particles already emitted stay where they are if the parent moves.
    main.simulationSpace = ParticleSystemSimulationSpace.World;
    main.maxParticles = 4000;
    var e = ps.emission;
    e.rateOverTime = rate;
    var sh = ps.shape;
    sh.enabled = true;
    sh.shapeType = ParticleSystemShapeType.Circle;
    sh.radius = radius;
    sh.radiusThickness = 1f;
    var col = ps.colorOverLifetime;
    col.enabled = true;
    var g = new Gradient();
    // Alpha rises from 0 to full over the first 15% of a particle's life, then fades to 0. This
    // multiplies with the start color's alpha.
    g.SetKeys(
      new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
      new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .15f), new GradientAlphaKey(0, 1) });
    col.color = g;
    var r = go.GetComponent<ParticleSystemRenderer>();
    r.material = Sprite();
    r.renderMode = ParticleSystemRenderMode.Billboard;
    r.sortingOrder = 5;
    return ps;
  }

  private void Build()
  {
    // The arguments follow Make's order: rate, lifetime, size, speed, gravity, alpha, radius,
    // lift. A negative gravity makes particles rise.
    systems = new[]
    {
      Make("bubbles", 600, 1.2f, .7f, 1.8f, -.25f, .9f, 5.2f, .05f),
      Make("foam", 260, 1.4f, 1.1f, 2.4f, .2f, .8f, 4.6f, .15f),
      Make("spray", 520, 1.9f, .22f, 11.5f, 1.5f, .95f, 4.6f, .1f),
      Make("jets", 45, 2.3f, 2.2f, 13, 1.2f, .75f, 1.6f, .1f),
      Make("column", 50, 3.8f, 3.4f, 4.6f, -.02f, .34f, 2.6f, .4f),
      Make("mist", 70, 4.6f, 5.5f, 1.6f, 0, .3f, 5f, .5f)
    };
  }

  internal void Stop()
  {
    // Systems that were destroyed on their own are skipped.
    foreach (var s in systems)
      if (s)
      {
        var e = s.emission;
        e.enabled = false;
      }

    // The delay lets particles already emitted keep moving for a while before the object is
    // removed.
    Destroy(gameObject, 3.5f);
  }
}
