/*
 * Renders a 3D model offscreen into a square texture for use as an icon. The caller's build
 * delegate fills a fresh root object, and every object under it is moved to one layer so that the
 * camera and its two directional lights see only the model. An orthographic camera framed on the
 * combined renderer bounds draws into a temporary render texture, which is read back into a
 * Texture2D. Null is returned when there is no GPU, no renderer, an exception, or too few visible
 * pixels. The render texture and every created object are released in all cases.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveTrader.Roots;

internal static class IconRender
{
    /// <summary>
    /// This is the only layer in the camera and light culling masks.
    /// </summary>
    private const int PieceLayer = 30;

    internal static Texture2D RenderIcon(Action<GameObject> build, float yaw, float pitch, int size = 128)
    {
        if (IconSizing.NoGpu) return null;
        GameObject model = null, keyGo = null, fillGo = null, camGo = null;
        RenderTexture rt = null;
        try
        {
            model = new GameObject("DRARINOR icon model");
            build(model);
            // Passing true includes inactive children, so every object under the model lands on
            // the isolated layer.
            foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = PieceLayer;
            var renderers = model.GetComponentsInChildren<Renderer>();
            // With nothing to frame there is no icon; the finally block still destroys the model.
            if (renderers.Length == 0) return null;
            var bounds = renderers[0].bounds;
            foreach (var r in renderers) bounds.Encapsulate(r.bounds);

            camGo = new GameObject("DRARINOR icon camera");
            var cam = camGo.AddComponent<Camera>();
            // The camera is disabled, so it draws only on the explicit Render call below.
            cam.enabled = false;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.cullingMask = 1 << PieceLayer;
            cam.orthographic = true;
            // The extents magnitude is half the box diagonal, so the model fits from any angle,
            // with a 2% margin.
            cam.orthographicSize = bounds.extents.magnitude * 1.02f;
            // The camera sits 8 units from the centre along the direction rotated by pitch and
            // yaw, well inside the 30-unit far plane.
            cam.transform.position = bounds.center + (Quaternion.Euler(pitch, yaw, 0f) * Vector3.back * 8f);
            cam.transform.LookAt(bounds.center);
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 30f;

            keyGo = new GameObject("DRARINOR icon key");
            var key = keyGo.AddComponent<Light>();
            key.type = LightType.Directional;
            key.cullingMask = 1 << PieceLayer;
            key.color = new Color(1.0f, 0.93f, 0.82f);
            key.intensity = 1.15f;
            keyGo.transform.rotation = Quaternion.Euler(40f, yaw - 35f, 0f);
            fillGo = new GameObject("DRARINOR icon fill");
            var fill = fillGo.AddComponent<Light>();
            fill.type = LightType.Directional;
            fill.cullingMask = 1 << PieceLayer;
            fill.color = new Color(0.65f, 0.72f, 0.85f);
            fill.intensity = 0.55f;
            fillGo.transform.rotation = Quaternion.Euler(15f, yaw + 140f, 0f);

            rt = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = rt;
            cam.Render();
            // The previously active render texture is restored after ReadPixels.
            var previous = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            tex.ReadPixels(new Rect(0, 0, size, size), 0, 0);
            tex.Apply();
            RenderTexture.active = previous;
            var filled = tex.GetPixels32().Count(p => p.a > 40);
            // At size 128 there are 16384 pixels, so an image with 1310 or fewer pixels whose
            // alpha is above 40 is rejected.
            if (filled <= size * size * .08f) return null;

            return tex;
        }
        catch (Exception exception)
        {
            RootsModule.Log($"Icon render failed: {exception.Message}");
            return null;
        }
        finally
        {
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
            foreach (var item in new[] { model, camGo, keyGo, fillGo })
                if (item) UnityEngine.Object.DestroyImmediate(item);
        }
    }
}
