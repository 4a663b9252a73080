/*
 * Chamber builds an 8 by 8 metre stone room in Awake from copied floor and wall pieces. It adds a
 * FloodVolume child sized to the room and wires the controls that raise its water. A plain chamber
 * gets a lever on the east wall and a floor plate outside the doorway. A falls chamber instead
 * gets pouring walls, a plate inside at its own Speed, and the lever only when DrainOnLeave is
 * false. Prefabs sets these fields on the inactive templates, and Awake runs on a spawned copy, so
 * Build reads the copied values. FloodLever only passes its arguments on to Lever.MakeFlood.
 */
using System;
using UnityEngine;
using Jotunn.Managers;
using SystemRandom = System.Random;
namespace ObriNia.Dungeons
{
    // A floodable stone chamber: a lever and a floor plate raise the water, or, in a falls room,
    // the walls pour it in.
    public sealed class Chamber : MonoBehaviour
    {
        private const float Half = 4f;
        /// <summary>
        /// When true, Build takes the falls path and uses Speed and DrainOnLeave.
        /// </summary>
        public bool Falls;
        public float Speed;
        public bool DrainOnLeave;
        internal FloodVolume Flood;

        /// <summary>
        /// Any failure in Build is logged here instead of escaping Awake. Pieces built before the
        /// failure stay in place.
        /// </summary>
        private void Awake() { try { Build(); } catch (Exception e) { Host.Log.LogError("IT dung chamber: " + e); } }

        private void Build()
        {
            // With no scene, nothing is built and Flood stays null.
            if (ZNetScene.instance == null) return;
            // A full stone floor.
            for (int x = -3; x <= 3; x += 2)
                for (int z = -3; z <= 3; z += 2)
                    Scenery.Piece("stone_floor_2x2", transform, new Vector3(x, -0.5f, z), Quaternion.identity);
            // Four walls, three courses high; the middle course of the south wall leaves a doorway.
            float[] levels = { -1f, 1f, 3f };
            // The floor above is 16 two-metre tiles at -3, -1, 1 and 3 on each axis, covering -4
            // to 4. Each course of wall is 2 m high, centred at y -1, 1 and 3.
            for (int f = 0; f < levels.Length; f++)
            {
                float y = levels[f];
                Scenery.Piece("stone_wall_4x2", transform, new Vector3(-2f, y, 4.5f), Quaternion.identity);
                Scenery.Piece("stone_wall_4x2", transform, new Vector3(2f, y, 4.5f), Quaternion.identity);
                // In the middle course, the south wall is two 2x1 pieces stacked at x -3 and 3,
                // covering -4 to -2 and 2 to 4. This leaves a doorway 4 m wide from x -2 to 2 and
                // from y 0 to 2.
                if (f != 1)
                {
                    Scenery.Piece("stone_wall_4x2", transform, new Vector3(-2f, y, -4.5f), Quaternion.identity);
                    Scenery.Piece("stone_wall_4x2", transform, new Vector3(2f, y, -4.5f), Quaternion.identity);
                }
                else
                {
                    foreach (float x in new[] { -3f, 3f })
                    {
                        Scenery.Piece("stone_wall_2x1", transform, new Vector3(x, y - 0.5f, -4.5f), Quaternion.identity);
                        Scenery.Piece("stone_wall_2x1", transform, new Vector3(x, y + 0.5f, -4.5f), Quaternion.identity);
                    }
                }
                Quaternion slope = Quaternion.Euler(0f, 90f, 0f);
                // The side walls run along z: 4 m pieces at -3 and 1 cover -5 to 3, and the
                // stacked 2x1 pieces at 4 cover 3 to 5.
                foreach (float x in new[] { -4.5f, 4.5f })
                {
                    Scenery.Piece("stone_wall_4x2", transform, new Vector3(x, y, -3f), slope);
                    Scenery.Piece("stone_wall_4x2", transform, new Vector3(x, y, 1f), slope);
                    Scenery.Piece("stone_wall_2x1", transform, new Vector3(x, y - 0.5f, 4f), slope);
                    Scenery.Piece("stone_wall_2x1", transform, new Vector3(x, y + 0.5f, 4f), slope);
                }
            }
            GameObject flood = new GameObject("Flood");
            flood.transform.SetParent(transform, false);
            Flood = flood.AddComponent<FloodVolume>();
            // 8 by 8 matches the inside of the walls, and the flood's origin is the chamber's
            // centre.
            Flood.Width = 8f;
            Flood.Length = 8f;
            Flood.Height = 4f;
            Flood.Origin = Vector3.zero;
            if (!Falls)
            {
                // The lever sits at x 3.85, just inside the east wall at 4.5, 1.3 m up and turned
                // to face the room.
                FloodLever.Make(transform, new Vector3(3.85f, 1.3f, 0f), Quaternion.Euler(0f, -90f, 0f), Flood, "the room");
                FloodPlate.Make(transform, new Vector3(0f, 0f, -7.5f), Flood, 1f, 0f, false, 0f);
                return;
            }
            // The falls path always gets pouring walls and an inside plate.
            WallFall.Make(transform, 0f, Flood, DrainOnLeave);
            FloodPlate.Make(transform, new Vector3(-2.5f, 0f, -2.5f), Flood, 0.85f, 0f, true, Speed);
            // A room that keeps its water gets a lever as well.
            if (!DrainOnLeave)
                FloodLever.Make(transform, new Vector3(3.85f, 1.3f, 0f), Quaternion.Euler(0f, -90f, 0f), Flood, "the room");
        }
    }

    public static class FloodLever
    {
        /// <summary>
        /// The label defaults to "the room" and is passed on unchanged.
        /// </summary>
        internal static Lever Make(Transform parent, Vector3 localPosition, Quaternion localRotation, FloodVolume flood, string label = "the room")
        { return Lever.MakeFlood(parent, localPosition, localRotation, flood, label); }
    }
}
