using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>Plays the game's Hildir camp music where a trader camp stands.
    /// A copy of the camp's music object is placed at the camp's safe zone,
    /// its radius set to that zone's radius plus a margin; the game's music
    /// manager does the rest.</summary>
    public sealed class TraderCampMusic : MonoBehaviour
    {
        /// <summary>
        /// Name of the game location whose prefab holds the music object copied here.
        /// </summary>
        private const string Location = "Hildir_camp";
        private const string Child = "Music_Hildir";
        private const float Reach = 10f;
        private const float HildirRadius = 24f;
        private const int Tries = 5;

        /// <summary>
        /// Shared by all camps, so the location prefab is searched and loaded only once per
        /// session.
        /// </summary>
        private static GameObject _source;   // the prefab, found once a scene is up
        /// <summary>
        /// Set after the first search even when it fails, so a missing location is not searched for
        /// again.
        /// </summary>
        private static bool _loaded;

        private GameObject _music;
        private float _next;
        private int _looked;

        private void Update()
        {
            // Once music exists, nothing more happens until the component is disabled or
            // destroyed; otherwise the camp is checked at most every two seconds.
            if (_music != null || Time.time < _next) return;
            _next = Time.time + 2f;
            if (Player.m_localPlayer == null || ZoneSystem.instance == null) return;

            GameObject source = Source();
            // With no music prefab, waits thirty seconds before checking again.
            if (source == null) { _next = Time.time + 30f; return; }

            if (!TraderSafeZone.TryNearest(transform.position, 60f, out Vector3 centre, out float radius))
            {
                // Allows five checks, about ten seconds, for the safe zone to appear before the
                // fallback is used.
                if (++_looked < Tries) return;
                // no ward found after several tries - fall back to Hildir's own radius
                centre = transform.position;
                radius = HildirRadius;
            }

            _music = Object.Instantiate(source, centre, Quaternion.identity);
            _music.name = "ImmersiveTrader_CampMusic";
            MusicLocation music = _music.GetComponent<MusicLocation>();
            if (music != null)
            {
                // The radius is set directly, so the location's own radius must not be added on
                // top.
                music.m_addRadiusFromLocation = false;
                // For example, a zone radius of 24 gives music within 34 metres of the centre.
                music.m_radius = Reach + radius;
            }
        }

        /// <summary>
        /// The copied music object is not a child of this one, so it must be destroyed here or it
        /// would keep playing.
        /// </summary>
        private void OnDisable() { Clear(); }
        private void OnDestroy() { Clear(); }

        private void Clear()
        {
            if (_music != null) Object.Destroy(_music);
            _music = null;
        }

        private static GameObject Source()
        {
            if (_source != null || _loaded) return _source;
            _loaded = true;
            ZoneSystem.ZoneLocation zone = ZoneSystem.instance.m_locations.Find(
                l => l.m_name == Location);
            if (zone == null) { Plugin.Log.LogWarning("Camp music: the game has no Hildir_camp."); return null; }
            zone.m_prefab.Load();
            GameObject camp = zone.m_prefab.Asset;
            Transform part = camp != null ? camp.transform.Find(Child) : null;
            // Both a MusicLocation and an AudioSource are required, or the copy could not play
            // anything.
            if (part == null || part.GetComponent<MusicLocation>() == null
                || part.GetComponent<AudioSource>() == null)
            {
                Plugin.Log.LogWarning("Camp music: Hildir_camp has no Music_Hildir with music.");
                return null;
            }
            _source = part.gameObject;
            return _source;
        }
    }
}
