using System;
using System.Collections.Generic;
using ObriNia.Dungeons;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ObriNia.Pack;

/// <summary>
/// The cart a pack beast pulls: jointed behind it, showing what it carries.
/// </summary>
public sealed class PackCart : MonoBehaviour, Hoverable, Interactable
{
    // Where the joint holds: the cart's own anchor, and the point on the
    // beast it meets. Kept in prefab units.
    public Vector3 Anchor;
    public Vector3 Connected;

    // The cart's mass, how much each carried unit adds to it, and the
    // joint's spring.
    public float BaseMass = 50f;
    public float WeightFactor = 0.1f;
    public float Spring = 5000f;
    public float Damping = 1000f;

    // How far the shaft vertices are moved along the cart's z.
    public float Extend;

    // Only vertices whose z in the cart's frame lies past this are moved.
    public float Threshold;

    private const string IdKey = "td_juki_id";

    private ZNetView nview;
    private Rigidbody body;
    private Rigidbody[] bodies;
    private ConfigurableJoint joint;
    private PackBeast wolf;
    private PackBeast ignored;
    private float massCheck;

    // The wheel sound, following how fast the wheels turn.
    public float AudioSpeed = 2f;
    public float MaxPitch = 1.1f;
    public float MaxPitchSpeed = 7f;
    public float MaxVolume = 0.3f;
    public float MaxVolumeSpeed = 7f;

    public float MinPitch = 0.9f;
    public GameObject[] LoadShown;
    public float[] LoadFrom;
    public Rigidbody[] Wheels;
    public ZSFX[] WheelSounds;
    internal Collider[] Colliders { get; private set; }

    internal long Id
    {
        get
        {
            if (nview != null && nview.IsValid()) return nview.GetZDO().GetLong(IdKey, 0L);
            return 0L;
        }
    }

    private void Awake()
    {
        nview = GetComponent<ZNetView>();
        if (nview == null || nview.GetZDO() == null) { enabled = false; return; }
        body = GetComponent<Rigidbody>();
        bodies = GetComponentsInChildren<Rigidbody>();
        foreach (Rigidbody one in bodies) one.maxDepenetrationVelocity = 2f;
        Colliders = GetComponentsInChildren<Collider>();
        All.Add(this);
    }

    // Lengthens the cart's shafts once it is in the world.
    private void Start()
    {
        // Nothing is drawn without a graphics device, so the meshes are left as they are.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;

        try { Stretch(); }
        catch (Exception ex) { Host.Log.LogError("[juki] the cart's shafts could not be lengthened: " + ex); }
    }

    private void OnDestroy()
    {
        All.Remove(this);
    }

    // Made behind a beast: its anchor put at the beast's connection point,
    // turned the way the beast faces, and the beast's id stored on it.
    internal static PackCart Spawn(PackBeast owner)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("TD_Juki_Cart");
        if (prefab == null) return null;
        PackCart cart = prefab.GetComponent<PackCart>();
        Quaternion turn = Quaternion.Euler(0f, owner.transform.eulerAngles.y, 0f);
        // The anchor is scaled by the prefab's local scale because joint anchors are in the cart's
        // local space. With a scale of 2 and an anchor z of 1, the cart's centre lands 2 m behind
        // the beast's connection point.
        Vector3 at = owner.transform.TransformPoint(cart.Connected) - turn * Vector3.Scale(prefab.transform.localScale, cart.Anchor);
        GameObject made = Instantiate(prefab, at, turn);
        made.GetComponent<ZNetView>().GetZDO().Set(IdKey, owner.Id);
        Host.Log.LogInfo("[juki] cart made for " + owner.name);
        return made.GetComponent<PackCart>();
    }

    // Takes ownership of the cart.
    internal void Claim()
    {
        if (nview != null && nview.IsValid() && !nview.IsOwner()) nview.ClaimOwnership();
    }

    // The joint goes, and the cart's ZDO with it.
    internal void Remove()
    {
        if (nview == null || !nview.IsValid()) return;
        Detach();
        All.Remove(this);
        nview.ClaimOwnership();
        ZNetScene.instance.Destroy(gameObject);
    }

    // The beast it belongs to, found by the id stored on the cart.
    private PackBeast Wolf()
    {
        long id = Id;
        // The cached beast is kept only while its id still matches the stored one; a cart whose id
        // is 0 never finds a beast.
        if (wolf != null && wolf.Id == id) return wolf;
        wolf = null;
        foreach (PackBeast one in PackBeast.All)
            if (one != null && one.Id == id && id != 0L) { wolf = one; break; }
        return wolf;
    }

    private void FixedUpdate()
    {
        if (nview == null || !nview.IsValid()) return;
        PackBeast beast = Wolf();

        // Collisions with a beast are turned off once per beast, and again whenever the beast
        // found changes.
        if (beast != null && beast != ignored)
        {
            foreach (Collider one in Colliders)
                foreach (Collider other in beast.Colliders)
                    if (one != null && other != null) Physics.IgnoreCollision(one, other, true);
            ignored = beast;
        }

        // The joint is kept only by whoever owns both the cart and a living beast.
        if (!nview.IsOwner() || beast == null || !beast.View.IsOwner() || beast.Body.IsDead())
        {
            Detach();
            return;
        }

        Vector3 place = beast.transform.TransformPoint(Connected);
        // More than 3 m out of place, the cart and all its bodies are put
        // back behind the beast.
        if (Vector3.Distance(transform.TransformPoint(Anchor), place) > 3f)
        {
            Detach();
            Quaternion turn = Quaternion.Euler(0f, beast.transform.eulerAngles.y, 0f);
            Vector3 at = place - turn * Vector3.Scale(transform.localScale, Anchor);
            Vector3 from = transform.position;
            Quaternion gone = turn * Quaternion.Inverse(transform.rotation);
            // The new places are all worked out before the root moves, because moving the root
            // would shift child bodies and spoil the offsets measured from the old position.
            Vector3[] moved = new Vector3[bodies.Length];
            Quaternion[] turned = new Quaternion[bodies.Length];
            for (int i = 0; i < bodies.Length; i++)
            {
                // Each body keeps its offset from the cart root, turned by the same change of
                // heading, so the wheels and parts stay where they were relative to the cart.
                moved[i] = at + gone * (bodies[i].position - from);
                turned[i] = gone * bodies[i].rotation;
            }
            transform.SetPositionAndRotation(at, turn);
            for (int i = 0; i < bodies.Length; i++)
            {
                // Both the transform and the rigidbody pose are set, and velocities zeroed, so the
                // bodies neither keep the old pose for a step nor fly off with speed gathered
                // while out of place.
                bodies[i].transform.SetPositionAndRotation(moved[i], turned[i]);
                bodies[i].position = moved[i];
                bodies[i].rotation = turned[i];
                bodies[i].linearVelocity = Vector3.zero;
                bodies[i].angularVelocity = Vector3.zero;
            }
            // Transforms are pushed to physics at once so the joint added below is made against
            // the new poses.
            Physics.SyncTransforms();
        }

        // The joint is remade only when none exists, so after a snap-back Detach has cleared it
        // and it is rebuilt on the new pose.
        if (joint == null) Attach(beast);
    }

    // The cart is jointed to the beast's body at Anchor and Connected.
    private void Attach(PackBeast owner)
    {
        joint = gameObject.AddComponent<ConfigurableJoint>();
        joint.autoConfigureConnectedAnchor = false;
        joint.anchor = Anchor;
        joint.connectedAnchor = Connected;
        joint.breakForce = Mathf.Infinity;

        // A tiny give on x and y, held by the spring; none on z.
        joint.xMotion = ConfigurableJointMotion.Limited;
        joint.yMotion = ConfigurableJointMotion.Limited;
        joint.zMotion = ConfigurableJointMotion.Locked;
        // With a 1 mm limit the spring and damper carry almost all of the give on x and y.
        joint.linearLimit = new SoftJointLimit { limit = 0.001f };
        joint.linearLimitSpring = new SoftJointLimitSpring { spring = Spring, damper = Damping };

        joint.connectedBody = owner.GetComponent<Rigidbody>();
        body.WakeUp();
    }

    private void Detach()
    {
        if (joint == null) return;
        // Destroy takes effect at the end of the frame, so the field is cleared at once to let the
        // next Attach make a fresh joint.
        Object.Destroy(joint);
        joint = null;
        body.WakeUp();
    }

    // The owner spreads the cart's mass, grown by what the beast carries,
    // over its bodies; the load props are shown by how full the beast's
    // inventory is.
    private void Update()
    {
        if (nview == null || !nview.IsValid()) return;
        Sound(Time.deltaTime);

        PackBeast beast = Wolf();
        Inventory inv = beast != null && beast.Eq != null ? beast.Eq.GetInventory() : null;
        if (inv == null) return;

        massCheck -= Time.deltaTime;
        if (massCheck <= 0f && nview.IsOwner())
        {
            // Mass is reset only every 5 s and only by the owner, who runs the physics.
            massCheck = 5f;
            // The mass is split evenly over every body. With BaseMass 50, WeightFactor 0.1, 200
            // carried and 5 bodies, each body gets (50 + 20) / 5 = 14.
            float per = (BaseMass + PackStore.Carried(inv) * WeightFactor) / bodies.Length;
            foreach (Rigidbody one in bodies) one.mass = per;
        }
        loadCheck -= Time.deltaTime;
        if (loadCheck <= 0f && LoadShown != null)
        {
            // The load props are rechecked every 3 s on every peer, so they show on all machines.
            loadCheck = 3f;
            float full = inv.SlotsUsedPercentage();
            for (int i = 0; i < LoadShown.Length; i++)
                if (LoadShown[i] != null) LoadShown[i].SetActive(full >= LoadFrom[i]);
        }
    }

    private float loadCheck;

    private void Sound(float dt)
    {
        if (Wheels == null || Wheels.Length == 0 || WheelSounds == null) return;

        float speed = 0f;
        foreach (Rigidbody wheel in Wheels) if (wheel != null) speed += wheel.angularVelocity.magnitude;
        // The sum is divided by the full Wheels length, null entries included.
        speed /= Wheels.Length;

        // Pitch is MinPitch at rest and reaches MaxPitch at MaxPitchSpeed. At a speed of 3.5 with
        // the defaults this gives 0.9 + 0.2 × 0.5 = 1.0.
        float target = Mathf.Lerp(MinPitch, MaxPitch, Mathf.Clamp01(speed / MaxPitchSpeed));
        float volume = MaxVolume * Mathf.Clamp01(speed / MaxVolumeSpeed);
        foreach (ZSFX sfx in WheelSounds)
        {
            if (sfx == null) continue;
            // Volume and pitch move toward their targets by at most AudioSpeed per second, so
            // sudden changes in wheel speed never jump the sound.
            sfx.SetVolumeModifier(Mathf.MoveTowards(sfx.GetVolumeModifier(), volume, AudioSpeed * dt));
            sfx.SetPitchModifier(Mathf.MoveTowards(sfx.GetPitchModifier(), target, AudioSpeed * dt));
        }
    }

    public string GetHoverName()
    {
        PackBeast beast = Wolf();
        if (beast == null) return "$tool_cart";
        return beast.Body.GetHoverName();
    }

    public float GetHoverOffset() { return 0f; }
    public string GetHoverText()
    {
        if (Wolf() == null) return "";
        return Localization.instance.Localize(
            "$tool_cart\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $piece_container_open");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only a tap with the alternate key opens the storage, as the hover text shows; a hold or
        // a plain use does nothing.
        if (hold || !alt) return false;
        PackBeast beast = Wolf();
        if (beast == null) return false;
        beast.Open(user);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    // Forgets the stretched meshes.
    internal static void Release()
    {
        // Clearing the map makes the next Stretch build fresh copies.
        stretched.Clear();
    }

    // Each mesh under the 'Vagon' model is copied once, with the vertices
    // past Threshold in the cart's frame moved on by Extend, and the copy
    // shared by every cart.
    private void Stretch()
    {
        Transform cartModel = transform.Find("Vagon");
        if (cartModel == null) { Host.Log.LogWarning("[juki] cart: no 'Vagon' child, shafts stay short"); return; }

        foreach (MeshFilter filter in cartModel.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh source = filter.sharedMesh;
            // A mesh already in the map's values is a stretched copy, which skips a filter that
            // was already swapped and so never stretches a mesh twice.
            if (source == null || stretched.ContainsValue(source)) continue;

            if (!stretched.TryGetValue(source, out Mesh longened) || longened == null)
            {
                // Vertices are tested and moved in the cart root's frame, so Threshold and Extend
                // mean the same thing for every child mesh whatever its own transform.
                Matrix4x4 toCart = transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                longened = Copy(source, toCart);
                // The copy is keyed by the source mesh only, so the first cart's child transforms
                // settle the shape every later cart receives.
                stretched[source] = longened;
            }
            filter.sharedMesh = longened;
        }
    }

    private Mesh Copy(Mesh source, Matrix4x4 toCart)
    {
        Matrix4x4 fromCart = toCart.inverse;
        VertexAttributeDescriptor[] attributes = source.GetVertexAttributes();
        Mesh made = new Mesh { name = source.name + "_juki" };
        made.SetVertexBufferParams(source.vertexCount, attributes);
        int moved = 0;

        // Each vertex buffer is read whole, the stretch applied where a
        // position stream is, and the buffer written back in the same
        // layout.
        for (int stream = 0; stream < source.vertexBufferCount; stream++)
        {
            int stride = source.GetVertexBufferStride(stream);
            // Each buffer is copied raw, so attributes other than position keep their layout and
            // values byte for byte.
            byte[] data = new byte[stride * source.vertexCount];
            using (GraphicsBuffer buffer = source.GetVertexBuffer(stream)) buffer.GetData(data);

            if (source.GetVertexAttributeStream(VertexAttribute.Position) == stream)
            {
                // Only 32-bit float positions can be moved.
                if (source.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32)
                    throw new InvalidOperationException("positions are not 32-bit floats");
                int at = source.GetVertexAttributeOffset(VertexAttribute.Position);
                for (int v = 0; v < source.vertexCount; v++)
                {
                    int o = v * stride + at;
                    Vector3 position = new Vector3(BitConverter.ToSingle(data, o), BitConverter.ToSingle(data, o + 4), BitConverter.ToSingle(data, o + 8));
                    Vector3 local = toCart.MultiplyPoint3x4(position);
                    if (local.z <= Threshold) continue;

                    local.z += Extend;
                    position = fromCart.MultiplyPoint3x4(local);
                    Buffer.BlockCopy(BitConverter.GetBytes(position.x), 0, data, o, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(position.y), 0, data, o + 4, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(position.z), 0, data, o + 8, 4);
                    moved++;
                }
            }

            made.SetVertexBufferData(data, 0, 0, data.Length, stream);
        }

        using (GraphicsBuffer indices = source.GetIndexBuffer())
        {
            byte[] data = new byte[indices.stride * indices.count];
            indices.GetData(data);
            made.SetIndexBufferParams(indices.count, source.indexFormat);
            made.SetIndexBufferData(data, 0, 0, data.Length);
        }
        made.subMeshCount = source.subMeshCount;
        for (int sub = 0; sub < source.subMeshCount; sub++)
            made.SetSubMesh(sub, source.GetSubMesh(sub), MeshUpdateFlags.DontRecalculateBounds);

        // The bounds are widened to take in the lengthened end.
        Bounds bounds = source.bounds;
        Vector3 extend = fromCart.MultiplyVector(new Vector3(0f, 0f, Extend));
        // Pushing both corners by the extend vector grows the box to cover the moved vertices,
        // whichever way the stretch points in mesh space.
        bounds.Encapsulate(bounds.min + extend);
        bounds.Encapsulate(bounds.max + extend);
        made.bounds = bounds;

        Host.Log.LogInfo("[juki] cart shafts: " + moved + " vertices of " + source.name + " moved forward");
        return made;
    }

    internal static readonly List<PackCart> All = new List<PackCart>();
    private static readonly Dictionary<Mesh, Mesh> stretched = new Dictionary<Mesh, Mesh>();
}
