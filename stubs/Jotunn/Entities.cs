// Stand-in for Jotunn.Entities (Jotunn.dll): the custom prefab, item, piece, recipe, status effect and RPC wrappers.
using System;
using System.Collections;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; FixReference = fixReference; }
        public GameObject Prefab { get; }
        public bool FixReference { get; set; }
        public bool IsValid() => Prefab && !string.IsNullOrEmpty(Prefab.name);
        public override string ToString() => Prefab ? Prefab.name : "(none)";
    }

    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab; ItemDrop = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null; FixReference = fixReference;
        }
        public CustomItem(string name, bool addZNetView)
        {
            ItemPrefab = PrefabManager.Instance.CreateEmptyPrefab(name, addZNetView);
            ItemDrop = ItemPrefab.AddComponent<ItemDrop>();
            ItemDrop.m_itemData.m_shared.m_name = name;
        }
        public CustomItem(string name, string basePrefabName) : this(PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName), false) { }
        public CustomItem(string name, GameObject basePrefab) : this(PrefabManager.Instance.CreateClonedPrefab(name, basePrefab), false) { }
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; set; }
        public bool FixReference { get; set; }
        public bool IsValid() => ItemPrefab && ItemDrop != null && ItemDrop.m_itemData != null;
        public override string ToString() => ItemPrefab ? ItemPrefab.name : "(none)";
    }

    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab; FixReference = fixReference;
            Piece = piecePrefab ? piecePrefab.GetComponent<Piece>() : null;
            Configure(pieceConfig);
        }
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, baseName), false, pieceConfig) { }
        public CustomPiece(string name, bool addZNetView, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateEmptyPrefab(name, addZNetView);
            Piece = PiecePrefab.AddComponent<Piece>();
            Piece.m_name = name;
            Configure(pieceConfig);
        }
        private void Configure(PieceConfig config)
        {
            Config = config ?? new PieceConfig();
            PieceTable = Config.PieceTable;
            Category = Config.Category;
            Config.Apply(PiecePrefab);
        }
        internal PieceConfig Config { get; private set; }
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public bool FixReference { get; set; }
        public bool IsValid() => PiecePrefab && Piece != null;
        public override string ToString() => PiecePrefab ? PiecePrefab.name : "(none)";
    }

    public class CustomRecipe
    {
        public CustomRecipe(RecipeConfig recipeConfig)
        {
            RecipeConfig = recipeConfig;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = string.IsNullOrEmpty(recipeConfig?.Name) ? "Recipe_" + recipeConfig?.Item : recipeConfig.Name;
        }
        /// <summary>
        /// In this stub fixRequirementReferences is ignored and nothing stores it, unlike Jotunn,
        /// which keeps it as FixRequirementReferences so that the recipe's requirement references
        /// are fixed when it is registered.
        /// </summary>
        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences) { Recipe = recipe; FixReference = fixReference; }
        internal RecipeConfig RecipeConfig { get; }
        public Recipe Recipe { get; }
        public bool FixReference { get; set; }
        public bool IsValid() => Recipe != null && (RecipeConfig != null ? !string.IsNullOrEmpty(RecipeConfig.Item) : Recipe.m_item != null);
        public override string ToString() => Recipe ? Recipe.name : "(none)";
    }

    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; FixReference = fixReference; }
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; set; }
        public bool IsValid() => StatusEffect != null && !string.IsNullOrEmpty(StatusEffect.name);
        public override string ToString() => StatusEffect ? StatusEffect.name : "(none)";
    }

    // A named RPC delivered through the game's ZRoutedRpc: packages sent towards the server run the server handler,
    // packages the server sends out (answers from its handler, or to another peer) run the client handler.
    public class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        private readonly CoroutineHandler onServer, onClient;
        private ZRoutedRpc registeredOn;
        [ThreadStatic] private static int serverDepth;

        internal CustomRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        { Name = name; onServer = serverReceive; onClient = clientReceive; }

        public string Name { get; }
        private string ServerName => Name + " (server)";
        private string ClientName => Name + " (client)";

        internal void Register()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, registeredOn)) return;
            registeredOn = rpc;
            rpc.Register<ZPackage>(ServerName, (sender, package) => Receive(sender, package, true));
            rpc.Register<ZPackage>(ClientName, (sender, package) => Receive(sender, package, false));
        }

        public void SendPackage(long target, ZPackage package)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null) { Main.Log.LogWarning($"RPC {Name}: no network to send on"); return; }
            Register();
            bool server = ZNet.instance.IsServer();
            bool toClient = server && (serverDepth > 0 || target != ZNet.GetUID());
            ZRoutedRpc.instance.InvokeRoutedRPC(target, toClient ? ClientName : ServerName, package ?? new ZPackage());
        }

        private void Receive(long sender, ZPackage package, bool server)
        {
            var handler = server ? onServer : onClient;
            if (handler == null) return;
            package?.SetPos(0);
            IEnumerator routine;
            try { routine = handler(sender, package); }
            catch (Exception e) { Main.Log.LogError($"RPC {Name}: {e}"); return; }
            if (routine != null) Main.Runner.StartCoroutine(Step(routine, server));
        }

        private IEnumerator Step(IEnumerator inner, bool server)
        {
            while (true)
            {
                bool more;
                int outer = serverDepth;
                serverDepth = server ? outer + 1 : 0;
                try { more = inner.MoveNext(); }
                catch (Exception e) { Main.Log.LogError($"RPC {Name}: {e}"); more = false; }
                finally { serverDepth = outer; }
                if (!more) yield break;
                yield return inner.Current;
            }
        }
    }
}
