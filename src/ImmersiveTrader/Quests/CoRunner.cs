/*
 * Runs coroutines passed to Go. When destroyed, it calls the Cleanup callback and ignores any
 * exception it throws.
 */
using System;
using System.Collections;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// Runs coroutines, which a ScriptableObject cannot.
    /// </summary>
    internal sealed class CoRunner : MonoBehaviour
    {
        internal Action Cleanup;
        internal void Go(IEnumerator routine) { StartCoroutine(routine); }
        private void OnDestroy() { try { Cleanup?.Invoke(); } catch (Exception) { } }
    }
}
