using System.Collections.Generic;
using ObriNia;
using UnityEngine;

namespace ObriNia.ItIsle {
    /// The chains the cranes of a castle hang on, made from the chain mesh of a drawbridge prefab.
    /// Fixed chains are stretched once between two points; hanging chains move with the lever
    /// they belong to.
    /// Unity built-in game object methods.
    /// </summary>
    internal sealed class LevChains : MonoBehaviour {
        private const string Source = "Morkhalla_Drawbridge";

        private sealed class Moving {
            internal Vector3 Top, Bottom, Joint;
            internal Quaternion Lean;
            internal float Drop;
            internal readonly List<Transform> Links = new List<Transform>();
        }

        private LevCastle castle;
        private int lever;
        private float seconds;
        private Mesh mesh;
        private Material[] materials;
        private readonly List<Moving> moving = new List<Moving>();
        private float shown = -1f;

        internal void Init(LevCastle owner, int number, float time) {
            castle = owner;
            lever = number;
            seconds = time;
            GameObject source = ZNetScene.instance.GetPrefab(Source);
            if (source != null) {
                foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true)) {
                    MeshRenderer drawing = filter.GetComponent<MeshRenderer>();
                    if (drawing == null || filter.sharedMesh == null) continue;
                    Vector3 size = filter.sharedMesh.bounds.size;
                    // The chain is picked as the first mesh at least 7 high and at most 1 wide and
                    // deep; if none fits, no chain is drawn.
                    if (size.y < 7f || size.x > 1f || size.z > 1f) continue;
                    mesh = filter.sharedMesh;
                    materials = drawing.sharedMaterials;
                    break;
                }
            }
            if (mesh == null)
                ObriNia.Dungeons.Host.Log.LogWarning("lev castle: the chain of " + Source + " was not found, the cranes have no chains.");
        }

        /// One length of its own, fixed, between a bottom and a top, made from its links.
        internal void Fixed(Vector3 bottom, Vector3 top) {
            List<Transform> links = new List<Transform>();
            Make(links, Vector3.Distance(bottom, top));
            Stretch(links, bottom, top);
        }

        /// One that moves with the lever: its top turns about the joint by the lean, and its bottom
        /// drops by the given distance, as the lever is pulled.
        internal void Hang(Vector3 top, Vector3 bottom, Vector3 joint, Quaternion lean, float drop) {
            Moving one = new Moving { Top = top, Bottom = bottom, Joint = joint, Lean = lean, Drop = drop };
            Make(one.Links, Vector3.Distance(bottom, top));
            Stretch(one.Links, bottom, top);
            moving.Add(one);
        }

        /// As many links as the longest chain may need, made up front and placed later by Reach.
        internal void Loose(List<Transform> links, int most) {
            // Enough links for a chain of most link lengths, each link being the mesh's height.
            if (mesh != null) Make(links, most * mesh.bounds.size.y);
        }

        /// The links of a Loose chain shown for how long it is: only so many as fit, stretched,
        /// the rest turned off.
        internal void Reach(List<Transform> links, Vector3 bottom, Vector3 top) {
            if (mesh == null || links.Count == 0) return;
            // At least one link and never more than were made: a 5.3 m reach with 1 m links shows
            // 5.
            int used = Mathf.Clamp(Mathf.RoundToInt(Vector3.Distance(bottom, top) / mesh.bounds.size.y), 1, links.Count);
            for (int i = 0; i < links.Count; i++)
                if (links[i].gameObject.activeSelf != i < used) links[i].gameObject.SetActive(i < used);
            // Loose chains always stretch only along their length, whatever their span.
            Stretch(links.GetRange(0, used), bottom, top, false);
        }

        private void Make(List<Transform> links, float length) {
            if (mesh == null) return;
            // One link per mesh height, at least one: 6.6 m with 1 m links makes 7.
            int count = Mathf.Max(1, Mathf.RoundToInt(length / mesh.bounds.size.y));
            for (int i = 0; i < count; i++) {
                Transform link = new GameObject("chain").transform;
                link.SetParent(transform, false);
                GameObject drawn = new GameObject("model");
                drawn.transform.SetParent(link, false);
                // The model is shifted by the mesh's centre so the link's own origin is the link's
                // middle.
                drawn.transform.localPosition = -mesh.bounds.center;
                drawn.AddComponent<MeshFilter>().sharedMesh = mesh;
                drawn.AddComponent<MeshRenderer>().sharedMaterials = materials;
                LevSteady.Apply(drawn);
                links.Add(link);
            }
        }

        private void Stretch(List<Transform> links, Vector3 bottom, Vector3 top, bool shortOnes = true) {
            if (links.Count == 0) return;
            Vector3 span = top - bottom;
            // Links are spread evenly, each centred in its share of the span.
            float gap = span.magnitude / links.Count;
            float rate = gap / mesh.bounds.size.y;
            Vector3 along = span.normalized;
            for (int i = 0; i < links.Count; i++) {
                links[i].localPosition = bottom + along * (gap * (i + 0.5f));
                links[i].localRotation = Quaternion.FromToRotation(Vector3.up, along);
                // Under 4 m, links shrink on every axis so short chains do not look thick; longer
                // ones stretch only in height.
                links[i].localScale = span.magnitude < 4f & shortOnes ? Vector3.one * rate : new Vector3(1f, rate, 1f);
            }
        }

        /// Each frame, every hanging chain is moved by how long its lever has been pulled for;
        /// pulled back, they run back.
        /// Unity built-in game object method.
        /// </summary>
        private void Update() {
            if (castle == null || castle.Record == null) return;
            long pulled = castle.PulledAt(lever);
            // 0 when the lever was never pulled; otherwise eased from 0 to 1 over the lever's
            // time, held at 1 after.
            float t = pulled != 0L ? Mathf.SmoothStep(0f, 1f, LevCastle.Elapsed(pulled) / seconds) : 0f;
            // Nothing is moved again while the pose has not changed.
            if (t == shown) return;
            shown = t;
            foreach (Moving one in moving) {
                // The top swings about the joint by part of the lean, t of the way.
                Vector3 joint = one.Joint + Quaternion.Slerp(Quaternion.identity, one.Lean, t) * (one.Top - one.Joint);
                Stretch(one.Links, one.Bottom + Vector3.down * (one.Drop * t), joint);
            }
        }
    }
}
