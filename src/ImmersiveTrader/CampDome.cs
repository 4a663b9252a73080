using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader;

/// <summary>
/// A trader camp can have a dome over it. The dome is the camp's copied
/// ForceField bubble, with its mesh swapped for a procedural hemisphere, or for
/// a hemisphere raised on a cylinder. The game's no-monster area is fitted to
/// the dome.
///
/// The bubble's meshes are the sphere models the prefab shares with other
/// ForceFields; assigning a new mesh to the child's filter changes only this
/// instance.
/// </summary>
internal static class CampDome
{
  // Name of the bubble child in every container. Apply trims it to the
  // hemisphere or, with domes off, removes it.
  internal const string BubbleName = "ImmersiveTrader_HaldorForceField";

  /// <summary>
  /// Columns around the dome; each row repeats the first vertex at the end, so a row holds
  /// Longitudes + 1 vertices.
  /// </summary>
  private const int Longitudes = 32;
  /// <summary>
  /// Rows from the rim to the pole; the top row collapses to a single point at elevation π/2.
  /// </summary>
  private const int Latitudes  = 16;

  /// <summary>
  /// Built once and shared by every dome that needs no cylinder.
  /// </summary>
  private static Mesh? _hemisphere;

  /// <summary>
  /// From the container's own bubble child: trim it to a hemisphere and leave
  /// the dome, or, off, remove it. A missing child, or a broken one (no mesh,
  /// no material), leaves just the container.
  /// </summary>
  internal static void Apply(Transform container, TraderDefinition trader, float radius)
  {
    Transform? bubble = container.Find(BubbleName);
    if (bubble == null)
    {
      return;
    }

    // With domes turned off, the bubble is removed from the container.
    if (!Plugin.CampDomesEnabled.Value)
    {
      UnityEngine.Object.DestroyImmediate(bubble.gameObject);
      return;
    }

    MeshFilter?     mesh = bubble.GetComponentInChildren<MeshFilter>(true);
    MeshRenderer? visual = bubble.GetComponentInChildren<MeshRenderer>(true);
    if (mesh == null || mesh.sharedMesh == null || visual == null ||
        visual.sharedMaterial == null)
    {
      UnityEngine.Object.DestroyImmediate(bubble.gameObject);
      Plugin.Log.LogWarning(
          "Camp dome of " + trader.Id +
          ": the copied ForceField has no mesh or material; no dome.");
      return;
    }

    // The dome is a unit hemisphere, so its x extent is 1 and the scale works out to about radius;
    // 0.01 keeps a flat mesh from dividing by zero.
    mesh.sharedMesh            = Hemisphere();

    float natural              = Mathf.Max(0.01f, mesh.sharedMesh.bounds.extents.x);
    mesh.transform.localScale  = Vector3.one * (radius / natural);
  }

  private static Mesh Hemisphere() =>
      _hemisphere ??= Dome(cylinder: 0f);

  private static Mesh Dome(float cylinder)
  {
    var vertices = new List<Vector3>();
    var normals  = new List<Vector3>();

    void Row(float elevation, float lift)
    {
      for (int longitude = 0; longitude <= Longitudes; longitude++)
      {
        float   heading  = Mathf.PI * 2f * longitude / Longitudes;
        // The ring's radius at this elevation: 1 at the rim, 0 at the pole.
        float   spread   = Mathf.Cos(elevation);

        // A point of the unit sphere, raised by lift.
        Vector3 outward  = new(spread * Mathf.Cos(heading), Mathf.Sin(elevation),
                               spread * Mathf.Sin(heading));
        vertices.Add(outward + Vector3.up * lift);
        // Normals ignore the lift, so the cylinder rows light like the rim ring.
        normals.Add(outward);
      }
    }

    int rows = 0;

    // With a cylinder, a ground row comes first and the hemisphere's rows are
    // lifted by the cylinder's height.
    if (cylinder > 0f)
    {
      // The ground ring sits at height 0 with radius 1; the lifted rim row above it closes the
      // cylinder wall.
      Row(0f, 0f);
      rows++;
    }

    for (int course = 0; course <= Latitudes; course++)
    {
      Row(Mathf.PI / 2f * course / Latitudes, cylinder);
      rows++;
    }

    var     triangles = new List<int>();

    // One vertex more per row than longitudes, so that the seam meets. Both
    // windings per cell, so the dome is seen from inside and outside.
    const int Columns = Longitudes + 1;

    // Each pair of neighbouring rows forms a band of cells, so there are rows - 1 bands.
    for (int row = 0; row < rows - 1; row++)
    {
      for (int longitude = 0; longitude < Longitudes; longitude++)
      {
        // Example with Columns 33: the cell at row 1, longitude 4 uses vertices 37, 38, 70 and 71.
        int lower = row * Columns + longitude;
        int upper = lower + 1;
        int below = lower + Columns;
        int above = below + 1;

        triangles.AddRange([lower, below, upper, upper, below, above]);
        triangles.AddRange([lower, upper, below, upper, above, below]);
      }
    }

    var mesh = new Mesh { name = "ImmersiveTrader_DomeShape" };
    mesh.SetVertices(vertices);
    mesh.SetNormals(normals);
    mesh.SetTriangles(triangles, 0);
    mesh.RecalculateBounds();

    return mesh;
  }

  /// <summary>
  /// Reshape the dome to reach from baseY up to topY, at least a hemisphere of
  /// the given radius, and fit the no-monster area to it.
  /// </summary>
  internal static void Shape(
      Transform container,
      Vector2 centre,
      float radius,
      float baseY,
      float topY,
      string id)
  {
    Transform? bubble = container.Find(BubbleName);
    // The dome is never lower than a hemisphere; a height below the radius is raised to the
    // radius.
    float height = Mathf.Max(topY - baseY, radius);
    if (bubble != null && radius > 0.1f)
    {
      // The cylinder is measured in units of the radius. Example: radius 10, height 25 gives 1.5,
      // a wall of 15 m under a 10 m cap.
      Mesh shape = height > radius
          ? Dome((height - radius) / radius)
          : Hemisphere();

      foreach (MeshFilter prim in bubble.GetComponentsInChildren<MeshFilter>(true))
      {
        prim.sharedMesh = shape;
      }

      MeshFilter? scaled = bubble.GetComponentInChildren<MeshFilter>(true);
      if (scaled != null)
      {
        // The mesh is a unit shape, so the scale equals the radius in metres.
        scaled.transform.localScale = Vector3.one * radius;
      }

      // The pivot is on the ground at the centre, because the mesh starts at y 0.
      bubble.position = new Vector3(centre.x, baseY, centre.y);
    }

    // The no-monster area covers the whole dome, cylinder included.
    Bounds box = new(
        new Vector3(centre.x, baseY + (height - radius) * 0.5f, centre.y),
        new Vector3(radius * 2f, height + radius, radius * 2f));
    MonsterFreeBox(container, box);

    Plugin.Log.LogDebug(
        $"Camp dome of {id}: {radius:0.#} m wide, {height:0.#} m high, " +
        $"round ({centre.x:0}, {centre.y:0}).");
  }

  // Replace each of the container's EffectAreas' registered no-monster
  // entries with the dome's box, and its close-to entry with that box grown
  // by 15 m. The game's lists and fields are private and reached by reflection.
  private static void MonsterFreeBox(Transform container, Bounds box)
  {
    const BindingFlags Flags = BindingFlags.NonPublic |
                                BindingFlags.Instance |
                                BindingFlags.Static;
    // Both lists are static; GetValue(null) reads them. The two fields belong to each instance.
    var class_ = typeof(EffectArea);

    var areas = class_.GetField(
            "s_noMonsterAreas",
            Flags)?.GetValue(null)
        as List<KeyValuePair<Bounds, EffectArea>>;

    var nearby = class_.GetField(
            "s_noMonsterCloseToAreas",
            Flags)?.GetValue(null)
        as List<KeyValuePair<Bounds, EffectArea>>;

    var       exact = class_.GetField("noMonsterArea", Flags);
    var   onemetre  = class_.GetField("noMonsterCloseToArea", Flags);

    if (areas == null || nearby == null || exact == null || onemetre == null)
    {
      Plugin.Log.LogWarning(
          "Camp dome of Garvinia: the game's no-monster area is not where it " +
          "was expected; the area is left as it is.");

      return;
    }

    Bounds farther = box;
    farther.Expand(new Vector3(15f, 15f, 15f));

    foreach (
        var area in container.GetComponentsInChildren<
            EffectArea>(
            true))
    {
      var own = (KeyValuePair<Bounds, EffectArea>)exact.GetValue(area);
      // Only an area whose own entry points back to itself is updated; others are left alone.
      if (own.Value != area)
      {
        continue;
      }

      var other = (KeyValuePair<Bounds, EffectArea>)onemetre.GetValue(area);

      // The old entries are removed before the new ones are added, so a second call does not leave
      // duplicates in the game's lists.
      areas.Remove(own);
      nearby.Remove(other);

      var                      mine = new KeyValuePair<Bounds, EffectArea>(box,
                                                                    area);
      var                    fewer  = new KeyValuePair<Bounds, EffectArea>(
                                      farther, area);

      areas.Add(mine);
      nearby.Add(fewer);

      // The new pairs are written back so that a later call finds and removes them.
      exact.SetValue(area,     mine);
      onemetre.SetValue(area,  fewer);
    }
  }

  /// <summary>
  /// Rescale a camp's own dome for a new radius and re-centre its horizontal
  /// position; the height is the same. Without a bubble or its mesh, nothing
  /// changes.
  /// </summary>
  internal static void Fit(
      Transform container,
      Vector2 centre,
      float radius)
  {
    Transform? bubble = container.Find(BubbleName);
    if (bubble == null)
    {
      return;
    }

    MeshFilter? mesh = bubble.GetComponentInChildren<MeshFilter>(true);
    if (mesh == null || mesh.sharedMesh == null)
    {
      return;
    }

    float natural = Mathf.Max(0.01f, mesh.sharedMesh.bounds.extents.x);
    mesh.transform.localScale = Vector3.one * (radius / natural);
    bubble.localPosition = new Vector3(centre.x, bubble.localPosition.y,
                                       centre.y);
  }
}
