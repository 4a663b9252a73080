using System;
using System.Collections.Generic;
using ObriNia.Dungeons;
using UnityEngine;

namespace ImmersiveTrader.Weapons
{
    /// <summary>The staff's thrown orb: BjornFx.Ground's effect for its preset, made when the orb or area starts.</summary>
    internal sealed class BjornGroundFx : MonoBehaviour
    {
        public string Preset;
        // Set by the attack that shrinks a piece before it starts (BjornAttacks.Shrink).
        public float Scale = 1f;

        private void Start() => BjornFx.Ground(Preset, transform, Scale);
    }

    /// <summary>Green gas for the staff: small gas balls circling or rising, and a cloud over the ground.</summary>
    internal static class BjornGas
    {
        private static readonly Color Green = new Color(0.45f, 1f, 0.3f, 0.8f);

        private static ParticleSystem Ball(Transform parent, string name, float size0, float size1, Color color)
        {
            ParticleSystem ball = Px.Emitter(parent, name, WeaponKit.Poof() ?? WeaponKit.Pixel(), ParticleSystemRenderMode.Billboard, 0.2f);
            Px.Configure(ball, false, 0.3f, 0.6f, 0f, 0.1f, size0, size1, 30f, 40);
            ParticleSystem.MainModule main = ball.main;
            main.startColor = color;
            Px.Fade(ball, 0.1f, 0.4f);
            ball.Play(true);
            return ball;
        }

        // count balls circling the root at radius, each in its own colour of the rainbow.
        internal static void Orbit(Transform root, int count, float radius, float size0, float size1, List<Action<float>> ticks)
        {
            for (int i = 0; i < count; i++)
            {
                float phase = i * Mathf.PI * 2f / count;
                Transform ball = Ball(root, "bjorn gas orbit " + i, size0, size1, Color.HSVToRGB((float)i / count, 0.8f, 1f)).transform;
                ticks.Add(t =>
                {
                    if (ball == null) return;
                    float a = t * 3f + phase;
                    ball.localPosition = new Vector3(Mathf.Cos(a) * radius, 0.1f * Mathf.Sin(a * 2f) * radius, Mathf.Sin(a) * radius);
                });
            }
        }

        // A low cloud over the radius at the given opacity, fading out after seconds.
        internal static void Cloud(Transform root, float radius, float alpha, float seconds, List<Action<float>> ticks)
        {
            ParticleSystem cloud = Px.Emitter(root, "bjorn gas cloud", WeaponKit.Poof() ?? WeaponKit.Pixel(), ParticleSystemRenderMode.Billboard, 1f);
            Px.Configure(cloud, true, 1.5f, 2.5f, 0.05f, 0.3f, radius * 0.4f, radius * 0.8f, 12f, 60);
            ParticleSystem.ShapeModule shape = cloud.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            cloud.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            ParticleSystem.MainModule main = cloud.main;
            main.startColor = new Color(Green.r, Green.g, Green.b, alpha);
            Px.Fade(cloud, 0.2f, 0.4f);
            cloud.Play(true);
            float end = -1f;
            ticks.Add(t =>
            {
                if (cloud == null || end == float.MaxValue) return;
                if (end < 0f) end = t + Mathf.Max(0f, seconds);
                if (t >= end) { end = float.MaxValue; cloud.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
            });
        }

        // count balls rising from random points within radius to height, each starting again at the bottom.
        internal static void Rising(Transform root, int count, float radius, float height, float size0, float size1, List<Action<float>> ticks)
        {
            for (int i = 0; i < count; i++)
            {
                Vector2 spot = UnityEngine.Random.insideUnitCircle * radius;
                float speed = UnityEngine.Random.Range(0.6f, 1.2f), offset = UnityEngine.Random.value * height;
                Transform ball = Ball(root, "bjorn gas rising " + i, size0, size1, Green).transform;
                ticks.Add(t =>
                {
                    if (ball == null) return;
                    ball.localPosition = new Vector3(spot.x, (t * speed + offset) % height, spot.y);
                });
            }
        }
    }

    /// <summary>The storm burst's lightning: a few jagged bolts out from the burst, flickering for half a second.</summary>
    internal sealed class BjornBolts : MonoBehaviour
    {
        private const int Bolts = 5, Segments = 8;
        private readonly List<LineRenderer> lines = new List<LineRenderer>();
        private float age, next;

        private void Start()
        {
            for (int i = 0; i < Bolts; i++)
            {
                GameObject go = new GameObject("TD bjorn bolt " + i);
                go.transform.SetParent(transform, false);
                LineRenderer line = go.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.positionCount = Segments;
                line.startWidth = 0.08f; line.endWidth = 0.02f;
                line.startColor = new Color(1f, 0.55f, 0.6f); line.endColor = new Color(0.75f, 0.88f, 1f, 0.3f);
                line.sharedMaterial = WeaponKit.Pixel();
                lines.Add(line);
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age > 0.5f) { Destroy(this); foreach (LineRenderer l in lines) if (l != null) Destroy(l.gameObject); return; }
            if (age < next) return;
            // New jagged paths every 0.05 s: out along the ground to 3 m, bending at random.
            next = age + 0.05f;
            for (int i = 0; i < lines.Count; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 360f / Bolts + UnityEngine.Random.Range(-20f, 20f), 0f) * Vector3.forward;
                for (int s = 0; s < Segments; s++)
                {
                    float f = s / (Segments - 1f);
                    lines[i].SetPosition(s, dir * 3f * f + new Vector3(0f, 0.5f - 0.4f * f, 0f) + (s == 0 ? Vector3.zero : UnityEngine.Random.insideUnitSphere * 0.25f));
                }
            }
        }
    }
}
