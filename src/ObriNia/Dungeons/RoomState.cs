using System;
using UnityEngine;

namespace ObriNia.Dungeons
{
    // Room state that has to be the same on every client, kept on the
    // room's ZDO. Ownership is claimed before every write.
    internal sealed class RoomState
    {
        internal readonly ZNetView View;
        internal RoomState(ZNetView view) { View = view; }

        internal bool Valid { get { return View != null && View.IsValid(); }}
        private ZDO Z { get { return View.GetZDO(); }}

        // Every key made by K carries the epoch, so bumping it retires them
        // all at once.
        internal int Epoch { get { return Valid ? Z.GetInt("tdm_epoch", 0) : 0; }}
        /// <summary>
        /// The stored level is held to 1 through 4, with 2 when it is unset or the view is invalid.
        /// </summary>
        internal int Level { get { return Valid ? Mathf.Clamp(Z.GetInt("tdr_level", 2), 1, 4) : 2; }}

        internal string K(string id, string what)
        {
            return "tdm" + Epoch + "_" + id + "_" + what;
        }

        internal int GetInt(string key, int fallback = 0) { return Valid ? Z.GetInt(key, fallback) : fallback; }
        internal long GetLong(string key, long fallback = 0L) { return Valid ? Z.GetLong(key, fallback) : fallback; }
        internal float GetFloat(string key, float fallback = 0f) { return Valid ? Z.GetFloat(key, fallback) : fallback; }
        internal string GetString(string key, string fallback = "") { return Valid ? Z.GetString(key, fallback) : fallback; }

        private bool Own()
        {
            if (!Valid) return false;
            // Claiming ownership before the write lets this client change the ZDO; Own is false
            // only while the view is invalid.
            if (!View.IsOwner()) View.ClaimOwnership();
            return true;
        }

        internal void Set(string key, int value) { if (Own()) Z.Set(key, value); }
        internal void Set(string key, long value) { if (Own()) Z.Set(key, value); }
        internal void Set(string key, float value) { if (Own()) Z.Set(key, value); }
        internal void Set(string key, string value) { if (Own()) Z.Set(key, value); }

        // The shared network clock, in ticks. Everyone agrees on it.
        internal static long Now()
        {
            // 0 means there is no clock; Since treats a stamp of 0 as long past.
            return ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
        }

        internal static double Since(long ticks)
        {
            // With no stamp or no network clock, the answer is a billion seconds, so anything
            // timed reads as having ended long ago.
            return ticks == 0 || ZNet.instance == null
                ? 1e9 : (ZNet.instance.GetTime() - new DateTime(ticks)).TotalSeconds;
        }

        // Starts a new epoch, leaving every key made under the old one behind.
        internal void Reset()
        {
            // Old keys are left in the ZDO; nothing reads them any more once the epoch in K has
            // moved on.
            if (Own()) Z.Set("tdm_epoch", Epoch + 1);
        }
    }
}
