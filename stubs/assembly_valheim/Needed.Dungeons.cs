// Stand-in for two game prefabs' bodies (assembly_valheim's scene assets), the parts the dungeon's bosses are built
// on: every creature's (and the local player's) rigidbody and capsule on the character layer; the Skeleton's animated Visual (its controller's clips, the attack ones with their Hit event, and a
// CharacterAnimEvent), bone chain, EyePos and ragdoll among its death effects; the stone floor's
// renderer with its stone material (the dungeon's material template).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

internal static class GameBodies
{
    internal static void Dress(List<GameObject> prefabs)
    {
        var floor = prefabs.First(p => p.name == "stone_floor_2x2");
        floor.AddComponent<MeshFilter>();
        floor.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "stonefloor" };
        Skeleton(prefabs.First(p => p.name == "Skeleton"));
        // as in the game, every creature's body is a rigidbody with a capsule, on the character layer; it weighs what a
        // grown man does, a boss ten times that (a blow's push is its force over that weight)
        foreach (var c in prefabs.Where(p => p.GetComponent<Character>() != null)) Body(c);
    }

    internal static void Body(GameObject c)
    {
        c.layer = LayerMask.NameToLayer("character");
        var body = c.GetComponent<Rigidbody>() ?? c.AddComponent<Rigidbody>();
        body.mass = c.GetComponent<Character>()?.m_boss == true ? 500f : 50f;
        if (c.GetComponent<CapsuleCollider>() == null) c.AddComponent<CapsuleCollider>();
    }

    static void Skeleton(GameObject go)
    {
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        var animator = visual.AddComponent<Animator>();
        visual.AddComponent<CharacterAnimEvent>();
        var controller = new RuntimeAnimatorController { name = "skeleton" };
        var clips = new[] { "Standing Melee Attack Horizontal", "Skeleton_mace", "Skeleton Fire Attack", "Bow Aim Recoil", "Bow Aim Idle 01" }
            .Select((n, i) => new AnimationClip { name = n, events = i < 2 ? new[] { new AnimationEvent { functionName = "Hit", time = 0.5f } } : new AnimationEvent[0] }).ToArray();
        typeof(RuntimeAnimatorController).GetField("m_clips", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(controller, clips);
        animator.runtimeAnimatorController = controller;
        Transform bone = visual.transform;
        foreach (string b in new[] { "Armature", "Hips", "Spine", "Head" }) { var t = new GameObject(b).transform; t.SetParent(bone, false); t.localPosition = Vector3.up * (b == "Hips" ? 1f : 0.4f); bone = t; }
        new GameObject("EyePos").transform.SetParent(go.transform, false);
        var ragdoll = new GameObject("Skeleton_ragdoll");
        ragdoll.transform.SetParent(go.transform.parent, false);
        ragdoll.AddComponent<Ragdoll>();
        go.GetComponent<Character>().m_deathEffects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ragdoll } } };
    }
}
