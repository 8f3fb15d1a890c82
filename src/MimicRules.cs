/*
 * Pure check of whether a bite lands, independent of game objects.
 */
using UnityEngine;

namespace PresentMimic
{
    internal static class MimicRules
    {
        internal const float BiteContact = 0.38f;
        internal const float BiteDuration = 0.80f;
        internal const float BiteInterval = 1.05f;
        internal const float BiteRange = 1.8f;

        /// <summary>
        /// With reveal at 10 s and duration 1.8 s, true only from 12.6 s on, 0.38 to 0.80 s after
        /// AttackAt, within 1.8 units; non-finite inputs give false.
        /// </summary>
        internal static bool CanBite(double now, double revealedAt, double revealDuration, double attackAt, float distance, bool liveIndoorPlayer, bool clearLine) =>
            liveIndoorPlayer && clearLine &&
            double.IsFinite(now) && double.IsFinite(revealedAt) && double.IsFinite(revealDuration) && double.IsFinite(attackAt) && float.IsFinite(distance) &&
            distance >= 0f && distance <= BiteRange && revealDuration >= 0.5 && now - revealedAt >= revealDuration + 0.8 &&
            attackAt > 0d && now - attackAt >= BiteContact && now - attackAt <= BiteDuration;
    }
}
