/*
 * Keeps the time of the player's last activity, which the field reports when it moves them
 * somewhere on their behalf (entering or leaving a building).
 */
using UnityEngine;

namespace Albefen
{
    internal static class AttractCamera
    {
        /// <summary>Unscaled time of the last reported activity.</summary>
        public static float LastActivity { get; private set; }

        public static void Activity() => LastActivity = Time.unscaledTime;
    }
}
