namespace ObriNia.Sea;

using System;
using System.Text;
using HarmonyLib;
using UnityEngine;

// Stand on an island, and this says what the world is under your feet:
// which objects, whether they are renderers or colliders, their shaders, their layers and their height. Post the
// lines you get; they say where to go and what to change, instead of guessing.
internal sealed class IslandProbe : MonoBehaviour
{
  SeaIsland island;
  int reports;
  float next = 6f;

  internal void Init(SeaIsland owner)
  {
    this.island = owner;
  }

  void Update()
  {
    // Runs at most four reports, no earlier than six seconds into the game, and only while the
    // probe has an island to report on.
    if (island == null || this.reports >= 4 || Time.time < this.next) return;
    Player p = Player.m_localPlayer;
    if (p == null) return;

    // Distance is measured flat, ignoring height, so a player standing high on the island still
    // counts as within the 70 metre reach.
    Vector3 spot = p.transform.position - this.transform.position;
    spot.y = 0f;
    if (spot.magnitude > 70f || !p.IsOnGround()) return;

    // Twenty seconds between reports, so four reports span at least a minute of standing on the
    // island.
    this.next = Time.time + 20f;
    this.reports++;
    SeaLog.Info(Dump(island, p.transform.position));
  }

  // Two levels of parentage, to tell mesh chunks apart: Kitbash/files/platform_large_a.
  static string Path(Transform t)
  {
    string path = t.name;
    // Stops at two parents or at the root, whichever comes first, so a shallow object gives a
    // shorter path.
    for (int i = 0; i < 2 && t.parent != null; i++) { t = t.parent; path = t.name + "/" + path; }
    return path;
  }

  // Everything the world is under one spot of the island, in order: the island's own height, the water and the
  // real terrain of the zone (the island has to be HIGHER than those or it is inside them), every collider the
  // ray meets and every renderer that covers that spot.
  internal static string Dump(SeaIsland island, Vector3 p)
  {
    StringBuilder sb = new StringBuilder();
    Transform t = island.transform;
    Vector3 local = t.InverseTransformPoint(p);
    sb.Append($"probe {island.Kind}: player at y {p.y:0.00} (island root y {t.position.y:0.00}, {local.x:0}, {local.z:0} from its middle)\n");

    Land g = island.Ground;
    // The island's height is stored relative to its root, so the root's y is added to compare it
    // with the player and the water.
    if (g != null) sb.Append($"  the island's own height there: y {t.position.y + g.Height(local.x, local.z):0.00}\n");

    sb.Append($"  water surface y {SeaWater.Surface(p):0.00}, the real terrain of the zone y {(ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p).ToString("0.00") : "?")}\n");

    // Physics under him, in order.
    RaycastHit[] hits = Physics.RaycastAll(p + Vector3.up * 3f, Vector3.down, 7f, Physics.AllLayers, QueryTriggerInteraction.Ignore);
    // RaycastAll returns hits in no set order, so they are sorted nearest first; the ray starts 3
    // metres above the feet and reaches 4 metres below them.
    Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
    for (int i = 0; i < hits.Length && i < 6; i++)
    {
      sb.Append($"  physics under him: {Path(hits[i].collider.transform)} layer {LayerMask.LayerToName(hits[i].collider.gameObject.layer)} y {hits[i].point.y:0.00} normal.y {hits[i].normal.y:0.00}\n");
    }

    // Renderers over him: they are what hides a swapped-in lot, the vanilla ground stays on top of it.
    Vector3 at = new Vector3(p.x, p.y + 0.45f, p.z);
    int shown = 0;
    foreach (Renderer r in t.GetComponentsInChildren<Renderer>())
    {
      if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
      Bounds b = r.bounds;
      // The spot is tested in x and z only; in y the bounds must overlap a band from just under
      // the feet to about chest height.
      bool over = at.x >= b.min.x && at.x <= b.max.x && at.z >= b.min.z && at.z <= b.max.z
        && b.max.y >= p.y - 0.1f && b.min.y <= p.y + 1.4f;
      if (!over) continue;

      // A renderer a metre across is furniture or rigging, never the ground: skip it.
      if (b.size.x < 3f && b.size.z < 3f) continue;

      // Every big renderer is counted, but only the first twelve are written out, so the total
      // line can exceed the lines above it.
      shown++;
      if (shown > 12) continue;
      string shader = r.sharedMaterial != null && r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : "none";
      sb.Append($"  renderer over him: {Path(r.transform)} shader {shader} layer {LayerMask.LayerToName(r.gameObject.layer)} y {b.min.y:0.00}..{b.max.y:0.00} size {b.size.x:0}x{b.size.z:0} enabled {r.enabled} visible {r.isVisible}\n");
    }

    sb.Append($"  {shown} big renderer(s) of the island cover that place from his feet to his chest\n");
    sb.Append("  " + Land.Report("", p));
    return sb.ToString();
  }
}
