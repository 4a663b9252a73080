// Stand-in for Valheim's ObjectDB, Game, Utils, FileHelpers and the small outside namespaces the mod names
// (Splatform, SoftReferenceableAssets, MagicaCloth2, GUIFramework). Save paths stay inside the run folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; UpdateRegisters(); }
    private void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items; m_recipes = other.m_recipes; m_StatusEffects = other.m_StatusEffects;
        UpdateRegisters();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }
    public void UpdateItemHashes() => UpdateRegisters();
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var go) ? go : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se != null && se.name.GetStableHashCode() == nameHash);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith) =>
        m_items.Select(i => i.GetComponent<ItemDrop>()).Where(d => d != null && d.m_itemData.m_shared.m_itemType == type && d.gameObject.name.StartsWith(startWith)).ToList();
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    private bool m_shuttingDown;
    public static float m_localDamgeTakenRate = 1f;
    public static float m_enemyDamageRate = 1f;
    public static int m_worldLevel;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool IsShuttingDown() => m_shuttingDown;
    /// <summary>
    /// Logout here only sets the shutdown flag, so nothing is saved and no scene changes; the game
    /// saves on logout and returns to the start scene when changeToStartScene is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout(bool save = true, bool changeToStartScene = true) => Shutdown(save);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Shutdown(bool saveWorld = true) => m_shuttingDown = true;
    /// <summary>
    /// The body is empty in this stub; the game writes the player profile to disk here.
    /// </summary>
    public void SavePlayerProfile(bool setLogoutPoint) { }
    public static bool CanPause() => false;
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud, Legacy }
}

public static partial class Utils
{
    public enum IterativeSearchType { BreadthFirst, DepthFirst }
    /// <summary>
    /// The game takes this folder from Unity's persistent data path, while this stub uses
    /// IT_RUN_DIR when that variable is set and otherwise a run folder under the working directory.
    /// </summary>
    public static string persistantDataPath => string.IsNullOrEmpty(Environment.GetEnvironmentVariable("IT_RUN_DIR")) ? Path.Combine(Environment.CurrentDirectory, "run") : Path.GetFullPath(Environment.GetEnvironmentVariable("IT_RUN_DIR"));
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource)
    {
        string sub = fileSource == FileHelpers.FileSource.Cloud ? "worlds_cloud" : fileSource == FileHelpers.FileSource.Legacy ? "legacy" : "worlds_local";
        string path = fileSource == FileHelpers.FileSource.Legacy ? persistantDataPath : Path.Combine(persistantDataPath, sub);
        Directory.CreateDirectory(path);
        return path;
    }
    public static float DistanceXZ(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }
    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    public static float LerpStep(float l, float h, float v) => Mathf.Clamp01((v - l) / (h - l));
    public static Camera GetMainCamera() => Camera.main;
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (i >= 0) name = name.Substring(0, i);
        int s = name.IndexOf(' ');
        return (s >= 0 ? name.Substring(0, s) : name).Trim();
    }
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        var queue = new List<Transform> { aParent };
        while (queue.Count > 0)
        {
            Transform t;
            if (searchType == IterativeSearchType.BreadthFirst) { t = queue[0]; queue.RemoveAt(0); }
            else { t = queue[queue.Count - 1]; queue.RemoveAt(queue.Count - 1); }
            if (t != aParent && t.name == aName) return t;
            var kids = new List<Transform>();
            for (int i = 0; i < t.childCount; i++) kids.Add(t.GetChild(i));
            if (searchType == IterativeSearchType.DepthFirst) kids.Reverse();
            queue.AddRange(kids);
        }
        return null;
    }
    public static byte[] Compress(byte[] inputArray)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest)) gz.Write(inputArray, 0, inputArray.Length);
        return ms.ToArray();
    }
    public static byte[] Decompress(byte[] inputArray)
    {
        using var input = new MemoryStream(inputArray);
        using var gz = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        gz.CopyTo(output);
        return output.ToArray();
    }
}

public class UserInfo
{
    /// <summary>
    /// Every local user here gets the same fixed name and ID, whereas the game reads them from the
    /// signed-in platform user.
    /// </summary>
    public string Name = "Player";
    public Splatform.PlatformUserID UserId = new Splatform.PlatformUserID("Steam_1");
    public static UserInfo GetLocalUser() => new UserInfo();
}

namespace Splatform
{
    public struct PlatformUserID
    {
        private readonly string m_id;
        public PlatformUserID(string id) { m_id = id; }
        public override string ToString() => m_id ?? "";
    }
    public class LocalUser { public PlatformUserID PlatformUserID = new PlatformUserID("Steam_1"); }
    public class DistributionPlatform { public LocalUser LocalUser = new LocalUser(); }
    public static class PlatformManager { public static DistributionPlatform DistributionPlatform { get; } = new DistributionPlatform(); }
}

namespace SoftReferenceableAssets
{
    public struct AssetID : IEquatable<AssetID>
    {
        public uint u0, u1, u2, u3;
        public bool IsValid => (u0 | u1 | u2 | u3) != 0;
        public static bool TryParse(string text, out AssetID id)
        {
            id = default;
            if (string.IsNullOrEmpty(text) || text.Length != 32) return false;
            try { id.u0 = Convert.ToUInt32(text.Substring(0, 8), 16); id.u1 = Convert.ToUInt32(text.Substring(8, 8), 16); id.u2 = Convert.ToUInt32(text.Substring(16, 8), 16); id.u3 = Convert.ToUInt32(text.Substring(24, 8), 16); return true; }
            catch (FormatException) { return false; }
        }
        public bool Equals(AssetID o) => u0 == o.u0 && u1 == o.u1 && u2 == o.u2 && u3 == o.u3;
        public override bool Equals(object o) => o is AssetID a && Equals(a);
        public override int GetHashCode() => (int)(u0 ^ u1 ^ u2 ^ u3);
        public override string ToString() => u0.ToString("x8") + u1.ToString("x8") + u2.ToString("x8") + u3.ToString("x8");
    }
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        private T m_asset;
        public SoftReference(AssetID id) { m_assetID = id; m_asset = Runtime.Find(id) as T; }
        public SoftReference(T asset) { m_assetID = default; m_asset = asset; }
        public bool IsValid => m_asset != null || m_assetID.IsValid;
        public bool IsLoaded => m_asset != null;
        public T Asset => m_asset;
        public string name => m_asset != null ? m_asset.name : m_assetID.ToString();
        public LoadResult Load() { if (m_asset == null) m_asset = Runtime.Find(m_assetID) as T; return m_asset != null ? LoadResult.Succeeded : LoadResult.Failed; }
        public void Release() { }
    }
    public enum LoadResult { Succeeded, Failed }
    public static class Runtime
    {
        private static readonly Dictionary<string, AssetID> s_paths = new Dictionary<string, AssetID>();
        private static readonly Dictionary<AssetID, UnityEngine.Object> s_assets = new Dictionary<AssetID, UnityEngine.Object>();
        public static IReadOnlyDictionary<string, AssetID> GetAllAssetPathsInBundleMappedToAssetID() => s_paths;
        public static void Register(string path, AssetID id, UnityEngine.Object asset) { s_paths[path] = id; s_assets[id] = asset; }
        internal static UnityEngine.Object Find(AssetID id) => s_assets.TryGetValue(id, out var a) ? a : null;
    }
}

namespace MagicaCloth2
{
    public class ColliderComponent : MonoBehaviour
    {
        protected Vector3 size = Vector3.one;
        public Vector3 GetSize() => size;
        public void SetSizeX(float x) => size.x = x;
        public float GetScale() => transform.lossyScale.x;
        public void UpdateParameters() { }
    }
    public class MagicaCapsuleCollider : ColliderComponent { public void SetSize(float startRadius, float endRadius, float length) => size = new Vector3(startRadius, endRadius, length); }
    public class MagicaSphereCollider : ColliderComponent { }
    public class ColliderCollisionConstraint { public List<ColliderComponent> colliderList = new List<ColliderComponent>(); }
    public class ClothSerializeData { public ColliderCollisionConstraint colliderCollisionConstraint = new ColliderCollisionConstraint(); }
    public class MagicaCloth : MonoBehaviour
    {
        public ClothSerializeData SerializeData { get; } = new ClothSerializeData();
        public bool IsValid() => true;
        public void SetParameterChange() { }
    }
}

namespace GUIFramework { }

public static class Version
{
    public static string GetVersionString(bool includeMercurialHash = false) => "0.220.5";
}
