/*
 * Reads the fitting data for one pack-animal variant from a gzipped JSON resource embedded in the
 * assembly, and keeps it in memory per variant. Load checks the cache first. Otherwise it
 * decompresses the resource, parses the text into a JObject and hands it to Parse. Parse walks
 * each top-level section and fills the nested record types through small readers for floats,
 * points, matrices, props, straps and skinned points. The records are plain holders, and each
 * variant is built once and then returned to every later caller.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ObriNia.Pack;

/// <summary>
/// The fitting data for a pack animal's body, props, bags and cart, read
/// from a gzipped JSON resource embedded in the assembly and kept per variant.
/// </summary>
internal sealed class PackData
{
    internal string Renderer;
    internal string[] Bones;
    internal readonly List<Prop> Props = new List<Prop>();
    internal readonly List<Geo> Parts = new List<Geo>();
    internal readonly List<SwayFit> Sway = new List<SwayFit>();
    internal readonly List<Solid> Boxes = new List<Solid>();
    internal readonly List<Lamp> Lamps = new List<Lamp>();
    internal readonly List<Rein> Reins = new List<Rein>();
    internal readonly List<Bag> Bags = new List<Bag>();
    internal CartFit Cart;
    internal Strap Trace;

    /// <summary>
    /// Keyed by the variant string exactly as given. An entry is stored only after a successful
    /// parse, so a variant that failed to load is tried again on the next call.
    /// </summary>
    private static readonly Dictionary<string, PackData> cache = new Dictionary<string, PackData>();

    // A mesh placed on a bone.
    internal sealed class Prop
    {
        internal string Asset;
        internal string Mesh;
        internal string Material;
        internal int Bone;
        internal Matrix4x4 Place;
        internal Matrix4x4 MeshSpace;
    }

    // A skinned mesh part: vertices, uvs, triangles and bone weights.
    internal sealed class Geo
    {
        internal string Texture;
        internal Vector3[] Vertices;
        internal Vector2[] Uv;
        internal int[] Triangles;
        internal int[] BoneIndex;
        internal float[] Weight;
    }

    // Where the cart is put: a scale, how far its shaft is stretched past
    // the threshold, and the joint's two places in prefab units.
    internal sealed class CartFit
    {
        internal float Scale;
        internal float Extend;
        internal float Threshold;
        internal Vector3 Anchor;
        internal Vector3 Connected;
    }

    internal sealed class SwayFit
    {
        internal string Bone;
        internal Vector3 Pivot;
        internal Skin[] Anchors;
        internal Skin[] Under;
    }

    // A bag on a bone, held either Tied or Held, its strap, and the props on it.
    internal sealed class Bag
    {
        internal string Bone;
        internal Vector3 Tied;
        internal Vector3 Held;
        internal Strap Strap;
        internal readonly List<Prop> Props = new List<Prop>();
    }

    // A point weighted to bones.
    internal sealed class Skin
    {
        internal Vector3 Point;
        internal int[] Bones;
        internal float[] Weights;
    }

    internal sealed class Rein
    {
        internal Skin Body;
        internal Vector3 Cart;
    }

    internal sealed class Lamp
    {
        internal string Bone;
        internal Vector3 Point;
    }

    // A box on a bone: its centre, half size and tilt.
    internal sealed class Solid
    {
        internal string Bone;
        internal Vector3 Centre;
        internal Vector3 Half;
        internal float Tilt;
    }

    internal sealed class Strap
    {
        internal string Texture;
        internal Vector4 Uv;
        internal float Width;
        internal float Thick;
    }

    /// <summary>
    /// Throws when the resource is missing or its JSON lacks a required section. Callers share the
    /// cached instance, so a change to its lists is seen by every later caller asking for the same
    /// variant.
    /// </summary>
    internal static PackData Load(string variant)
    {
        if (cache.TryGetValue(variant, out PackData hit)) return hit;
        System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // The variant is spliced between a fixed prefix and suffix. Manifest resource lookup is
        // case-sensitive, so the variant must match the embedded name exactly.
        string name = "ImmersiveTrader.Dungeons.assets.juki_" + variant + ".json.gz";
        using (System.IO.Stream raw = assembly.GetManifestResourceStream(name))
        {
            if (raw == null) throw new System.InvalidOperationException("no embedded " + name);
            using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(raw, System.IO.Compression.CompressionMode.Decompress))
            using (System.IO.StreamReader reader = new System.IO.StreamReader(gzip))
            {
                hit = Parse(JObject.Parse(reader.ReadToEnd()));
            }
        }
        cache[variant] = hit;
        return hit;
    }

    private static float[] Floats(JToken t) { return t.ToObject<float[]>(); }

    /// <summary>
    /// The sixteen numbers fill the matrix row by row: [1,0,0,5, 0,1,0,6, 0,0,1,7, 0,0,0,1] puts 5,
    /// 6 and 7 in the last column, which holds the translation in a Unity matrix.
    /// </summary>
    private static Matrix4x4 Matrix(JToken t)
    {
        float[] n = Floats(t);
        Matrix4x4 m = new Matrix4x4();
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) m[r, c] = n[r * 4 + c];
        return m;
    }

    /// <summary>
    /// Only the first three numbers are used, and fewer than three throws.
    /// </summary>
    private static Vector3 Point(JToken t)
    {
        float[] n = Floats(t);
        return new Vector3(n[0], n[1], n[2]);
    }

    private static Prop ReadProp(JToken p)
    {
        // The matrix under key A becomes Place and the one under key E becomes MeshSpace.
        return new Prop { Asset = (string)p["asset"], Mesh = (string)p["mesh"], Material = (string)p["mat"], Bone = (int)p["bone"], Place = Matrix(p["A"]), MeshSpace = Matrix(p["E"]) };
    }

    private static Strap ReadStrap(JToken t)
    {
        float[] uv = Floats(t["uv"]);
        return new Strap { Texture = (string)t["tex"], Uv = new Vector4(uv[0], uv[1], uv[2], uv[3]), Width = (float)t["width"], Thick = (float)t["thick"] };
    }

    private static Skin ReadSkin(JToken t)
    {
        return new Skin { Point = Point(t["p"]), Bones = t["bi"].ToObject<int[]>(), Weights = Floats(t["bw"]) };
    }

    private static PackData Parse(JObject o)
    {
        // The props, geo, sway, boxes, lamps, reins and bags sections are required, since looping
        // over a missing one throws.
        PackData d = new PackData { Renderer = (string)o["renderer"], Bones = o["bones"].ToObject<string[]>() };
        foreach (JToken p in o["props"]) d.Props.Add(ReadProp(p));
        foreach (JToken g in o["geo"])
        {
            // Vertices and uvs arrive as flat float lists. For example, 7 floats in v give 7 / 3 =
            // 2 vertices from the first six, and the seventh is dropped; uv is grouped in pairs
            // the same way.
            float[] v = Floats(g["v"]), uv = Floats(g["uv"]);
            Geo geo = new Geo { Texture = (string)g["tex"], Triangles = g["t"].ToObject<int[]>(), BoneIndex = g["bi"].ToObject<int[]>(), Weight = Floats(g["bw"]) };
            geo.Vertices = new Vector3[v.Length / 3];
            for (int i = 0; i < geo.Vertices.Length; i++) geo.Vertices[i] = new Vector3(v[3 * i], v[3 * i + 1], v[3 * i + 2]);
            geo.Uv = new Vector2[uv.Length / 2];
            for (int i = 0; i < geo.Uv.Length; i++) geo.Uv[i] = new Vector2(uv[2 * i], uv[2 * i + 1]);
            d.Parts.Add(geo);
        }
        foreach (JToken s in o["sway"])
        {
            // Exactly five anchors are read from each sway entry: fewer in the data throws, and
            // any past the fifth are ignored. The under list keeps whatever length it has.
            SwayFit fit = new SwayFit { Bone = (string)s["bone"], Pivot = Point(s["pivot"]), Anchors = new Skin[5] };
            for (int i = 0; i < 5; i++) fit.Anchors[i] = ReadSkin(s["anchors"][i]);
            JArray under = (JArray)s["under"];
            fit.Under = new Skin[under.Count];
            for (int i = 0; i < under.Count; i++) fit.Under[i] = ReadSkin(under[i]);
            d.Sway.Add(fit);
        }
        foreach (JToken b in o["boxes"]) d.Boxes.Add(new Solid { Bone = (string)b["bone"], Centre = Point(b["c"]), Half = Point(b["h"]), Tilt = (float)b["tilt"] });
        foreach (JToken l in o["lamps"]) d.Lamps.Add(new Lamp { Bone = (string)l["bone"], Point = Point(l["p"]) });
        foreach (JToken r in o["reins"]) d.Reins.Add(new Rein { Body = ReadSkin(r["body"]), Cart = Point(r["cart"]) });
        // Trace stays null unless the data holds a trace object.
        if (o["trace"] is JObject trace) d.Trace = ReadStrap(trace);
        foreach (JToken b in o["bags"])
        {
            // Each bag reads its own strap and its own props, which go on the bag rather than on
            // the top-level Props list.
            Bag bag = new Bag { Bone = (string)b["bone"], Tied = Point(b["tied"]), Held = Point(b["held"]), Strap = ReadStrap(b["strap"]) };
            foreach (JToken p in b["props"]) bag.Props.Add(ReadProp(p));
            d.Bags.Add(bag);
        }
        // Without a cart object, Cart stays null, so a variant may come with no cart fitting.
        if (o["cart"] is JObject cart)
            d.Cart = new CartFit { Scale = (float)cart["scale"], Extend = (float)cart["ext"], Threshold = (float)cart["threshold"], Anchor = Point(cart["anchor"]), Connected = Point(cart["connected"]) };
        return d;
    }
}
