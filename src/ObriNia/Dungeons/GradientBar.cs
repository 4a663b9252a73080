namespace ObriNia.Dungeons;

using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A mesh effect rewriting a bar's fill geometry into a smooth horizontal ramp: it subdivides the quad
/// and colours every vertex through <see cref="Difficulty.Along"/>.
/// </summary>
public sealed class GradientBar : BaseMeshEffect {
    internal Color[] Colours;
    internal GuiBar Bar;
    // A ramp is barely perceptible in a ~60-px health bar; force more vertical cuts.
    private const int Slices = 24;

    /// <summary>
    /// Pulse phase handed to <see cref="Difficulty.Along"/> when the mesh is repainted.
    /// </summary>
    internal float Pulse = 1f;

    /// <summary>
    /// Re-dirty the graphic every frame so the gradient is repainted.
    /// </summary>
    private void LateUpdate() {
        if (graphic != null)
            graphic.SetVerticesDirty();
    }

    public override void ModifyMesh(VertexHelper vh) {
        // At least two colours and one quad are required; otherwise the mesh is left as the base
        // Image built it.
        if (!IsActive() || Colours is null || Colours.Length < 2 || vh.currentVertCount < 4)
            return;

        vh.GetUIVertexStream(stream);
        if (stream.Count < 6)
            return;

        var left = float.MaxValue;
        var right = float.MinValue;
        var bottom = float.MaxValue;
        var top = float.MinValue;
        var uLeft = 0f;
        var uRight = 1f;
        var vBottom = 0f;
        var vTop = 1f;
        // Each edge keeps the UV of the vertex that set it, so sprite mapping survives the
        // rebuild.
        foreach (var vertex in stream) {
            if (vertex.position.x < left) {
                left = vertex.position.x;
                uLeft = vertex.uv0.x;
            }
            if (vertex.position.x > right) {
                right = vertex.position.x;
                uRight = vertex.uv0.x;
            }
            if (vertex.position.y < bottom) {
                bottom = vertex.position.y;
                vBottom = vertex.uv0.y;
            }
            if (vertex.position.y > top) {
                top = vertex.position.y;
                vTop = vertex.uv0.y;
            }
        }

        // A fill narrower than 0.01 would produce degenerate slices, so it is left unchanged.
        if (right - left < 0.01f)
            return;

        // Map the quad edges to the bar's full width rather than to the Image's current width.
        var fill = (RectTransform)transform;
        // Prefer the bar's own m_width; fall back to the rect when it is unavailable or below one unit.
        var full = Bar != null && widthField != null
            ? (float)widthField.GetValue(Bar)
            : fill.rect.width;
        if (full < 1f)
            full = fill.rect.width;
        // A left-side pivot means the fill grows rightwards from xMin; otherwise the full-width
        // bar is taken to end at xMax, so the ramp stays fixed to the bar while the fill shrinks.
        // Example: xMax 100, full 60 gives origin 40.
        var origin = fill.pivot.x < 0.5f ? fill.rect.xMin : fill.rect.xMax - full;

        vh.Clear();
        var template = stream[0];
        for (var i = 0; i <= Slices; i++) {
            var t = i / (float)Slices;
            var x = Mathf.Lerp(left, right, t);
            // Colour depends on position within the full bar, not within the current fill, so a
            // half-empty bar shows only the left half of the ramp.
            template.color = Difficulty.Along(Colours, (x - origin) / full, Pulse);

            template.position = new Vector3(x, bottom, template.position.z);
            template.uv0 = new Vector4(Mathf.Lerp(uLeft, uRight, t), vBottom, 0f, 0f);
            vh.AddVert(template);
            template.position = new Vector3(x, top, template.position.z);
            template.uv0 = new Vector4(Mathf.Lerp(uLeft, uRight, t), vTop, 0f, 0f);
            vh.AddVert(template);
        }
        // Vertices alternate bottom, top per cut, so cut i holds 2i and 2i+1 and each slice uses
        // two triangles across to cut i+1.
        for (var i = 0; i < Slices; i++) {
            var v = i * 2;
            vh.AddTriangle(v, v + 1, v + 3);
            vh.AddTriangle(v, v + 3, v + 2);
        }
    }

    private readonly List<UIVertex> stream = [];

    private static readonly FieldInfo widthField = AccessTools.Field(typeof(GuiBar), "m_width");
}
