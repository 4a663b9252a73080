using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using ImmersiveTrader.Components;
using ImmersiveTrader.Models;

namespace ImmersiveTrader.Depots
{
    /// <summary>
    /// One chest per placed Depot; it writes the owner's name on the model once, after the trader
    /// and name have been stored on the ZDO.
    /// </summary>
    internal sealed class DepotChest : MonoBehaviour
    {
        private const string TraderKey = "it_depot_trader";
        private const string NameKey = "it_depot_name";
        private static readonly Color Gold = new Color(1f, .8f, .25f, 1f);

        /// <summary>
        /// Every enabled chest, so the one-per-trader rule can be checked without searching the
        /// scene.
        /// </summary>
        internal static readonly List<DepotChest> All = new List<DepotChest>();

        private ZNetView view;
        private Piece piece;
        private bool written;
        private float next;

        /// <summary>
        /// Zero when there is no Piece, which never matches a real player ID.
        /// </summary>
        internal long Owner => this.piece != null ? this.piece.GetCreator() : 0L;

        /// <summary>
        /// Empty until Claim has run on a valid view.
        /// </summary>
        internal string Trader => this.view != null && this.view.IsValid() ? this.view.GetZDO().GetString(TraderKey, string.Empty) : string.Empty;

        private void Awake()
        {
            this.view = this.GetComponent<ZNetView>();
            this.piece = this.GetComponent<Piece>();
        }

        private void OnEnable() { All.Add(this); }

        private void OnDisable() { All.Remove(this); }

        internal void Claim(string trader, string playerName)
        {
            // An invalid view has no ZDO to write to, so the claim is skipped.
            if (this.view == null || !this.view.IsValid()) return;                          //says whose it is, and for which bench

            this.view.GetZDO().Set(TraderKey, trader);
            this.view.GetZDO().Set(NameKey, playerName);
        }

        private void Update()
        {
            // The check runs at most once a second, and only until both plates exist.
            if (this.written || Time.time < this.next) return;
            this.next = Time.time + 1f;

            if (this.view == null || !this.view.IsValid() || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return;                                                                     //headless renders no text

            // Empty until Claim has stored a name, so no plate is made before that.
            string claimed = this.view.GetZDO().GetString(NameKey, string.Empty);           //written once the trader's name arrives
            if (claimed.Length == 0) return;

            TMP_FontAsset font = NoticeBoardNotes.SignFont;                                 //the sign font, which the placing notes also wear
            if (font == null) return;

            // Bounds are gathered in the chest's own space, so the plates follow its rotation.
            Bounds box = default;   //the model's own silhouette, not the collider's neat cuboid which leaves the words in the air
            bool any = false;       //the snow the storehouse's mesh carries would spread them out
            foreach (MeshFilter part in this.GetComponentsInChildren<MeshFilter>(false))
            {
                if (part.sharedMesh == null || part.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                Bounds local = part.sharedMesh.bounds;
                // This maps each mesh into the chest's local space, taking in any rotation or
                // scale of the child.
                Matrix4x4 mine = this.transform.worldToLocalMatrix * part.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)                                                 //all eight corners, since turning a box moves them apart
                {
                    // Bit 0 of i picks the x sign, bit 1 the y sign and bit 2 the z sign; i = 5
                    // gives (+x, -y, +z).
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3(
                        (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 spot = mine.MultiplyPoint3x4(corner);
                    if (!any) { box = new Bounds(spot, Vector3.zero); any = true; }
                    else box.Encapsulate(spot);
                }
            }

            // With no usable mesh, nothing is written and the next second tries again.
            if (!any) return;

            // At least half a unit wide; a 2-unit-wide box gives a plate 1.6 wide and 0.24 high.
            Vector2 size = new Vector2(Mathf.Max(.5f, box.size.x * .8f), .24f);             // fit the long way
            float level = box.min.y + box.size.y * .45f;                                    // a little below half the height, on front and back
            // The plates stand 0.02 outside each face so they do not clip into it; the back one is
            // turned 180 degrees to face outward.
            this.Write(claimed, font, new Vector3(box.center.x, level, box.max.z + .02f), Quaternion.Euler(0f, 180f, 0f), size);
            this.Write(claimed, font, new Vector3(box.center.x, level, box.min.z - .02f), Quaternion.identity, size);

            // This is set only after both plates exist, so an early return leaves the next second
            // to try again.
            this.written = true;
        }

        private void Write(string text, TMP_FontAsset font, Vector3 position, Quaternion rotation, Vector2 size)
        {
            GameObject plate = new GameObject("IT_DepotName");
            plate.SetActive(false);         //inactive until the font is set
            plate.transform.SetParent(this.transform, false);
            plate.transform.localPosition = position;
            plate.transform.localRotation = rotation;

            TextMeshPro words = plate.AddComponent<TextMeshPro>();
            words.font = font;              //before the text, or it renders once and then goes still
            plate.SetActive(true);          //after the font, which is what waking it up reads

            words.richText = false;
            words.text = text;
            words.color = Gold;
            words.alignment = TextAlignmentOptions.Center;
            words.fontStyle = FontStyles.Bold;
            words.enableAutoSizing = true;
            words.fontSizeMin = .05f;            //so long as the name is, it still says the whole thing
            words.fontSizeMax = 3f;
            words.textWrappingMode = TextWrappingModes.NoWrap;
            words.overflowMode = TextOverflowModes.Truncate;
            words.rectTransform.sizeDelta = size;        //and narrow on a small bench
        }
    }
}
