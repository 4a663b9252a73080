using System;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ImmersiveTrader.Quests {
// Eases the tab's height toward Height.
internal sealed class BookTab : MonoBehaviour {
  internal float Height;
  RectTransform rt;
  void Awake() { rt = (RectTransform)transform; }
  /// <summary>
  /// Snaps straight to Height on enable, so a reopened tab does not ease up from a stale size.
  /// </summary>
  void OnEnable() { if (!rt) rt = (RectTransform)transform; rt.sizeDelta = new Vector2(rt.sizeDelta.x, Height); }

  // The change is eased frame by frame on unscaled time.
  void Update() {
    // Frame-rate independent easing: at 60 fps each frame closes about 26% of the gap (1 −
    // e^(−18/60)). Unscaled time keeps it moving while the game is paused.
    rt.sizeDelta = new Vector2(rt.sizeDelta.x, Mathf.Lerp(rt.sizeDelta.y, Height, 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime)));
  }
}
}
