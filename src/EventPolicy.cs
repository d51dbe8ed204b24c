using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PovStrongboxes
{
    public static class EventPolicy
    {
        public const int MapWarningSeconds = 180;

        public static string MapCountdown(long expiry, double serverSeconds)
        {
            // Ceiling rounds partial seconds up: 0.2 s left shows "00:01", and 180 s left shows
            // "03:00".
            double seconds = Math.Ceiling(expiry - serverSeconds);
            // An expiry of 0 or less means none. Expired or more-than-three-minute countdowns give
            // an empty string.
            if (expiry <= 0 || seconds <= 0 || seconds > MapWarningSeconds) return "";
            int value = (int)seconds;
            // Invariant formatting keeps the digits culture-independent.
            return FormattableString.Invariant($"{value / 60:00}:{value % 60:00}");
        }

        public static (float X, float Z) Offset(System.Random random, float min, float max)
        {
            double angle = random.NextDouble() * 2.0 * Math.PI;
            // Taking the square root of a uniform value between min² and max² spreads points
            // evenly over the ring's area. A linear radius would crowd them toward the inner edge.
            double radius = Math.Sqrt(min * min + (max * max - min * min) * random.NextDouble());
            return ((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
        }

        /// <summary>
        /// Next(100) gives 0..99, so chance 0 never passes and 100 or more always does.
        /// </summary>
        public static bool Roll(System.Random random, int chance) => random.Next(100) < chance;

        public static bool InRing(Vector3 origin, Vector3 candidate, float min, float max)
        {
            float distance = StrongboxMap.RangeSquared(origin, candidate);
            // Both bounds are inclusive and compared as squares.
            return distance >= min * min && distance <= max * max;
        }

        // Single-link component discovery. Two origins are in the same party exactly when their
        // squared distance is at most 4*R^2 (their outer circles touch), so partitioning by this
        // relation keeps every party disjoint from every other one. Members come back in discovery
        // order, seed first; groups themselves in ascending seed order. Pure index math, no clock
        // or state, so ownership never oscillates.
        public static IEnumerable<int[]> Groups(IReadOnlyList<Vector3> origins, float outerRadius)
        {
            var pending = new HashSet<int>(Enumerable.Range(0, origins.Count));
            // 4R² is (2R)², so two origins join when they are at most 2R apart.
            float overlap = 4f * outerRadius * outerRadius;
            while (pending.Count > 0)
            {
                var group = new List<int> { pending.Min() }; // ascending seed, so ungroupable solitaries in order
                pending.Remove(group[0]);
                for (int cursor = 0; cursor < group.Count; cursor++) // transitive closure over the frontier
                {
                    Vector3 origin = origins[group[cursor]];
                    // The snapshot is required because pending is modified inside the loop.
                    foreach (int index in pending.Where(j => StrongboxMap.RangeSquared(origin, origins[j]) <= overlap).ToArray())
                    {
                        pending.Remove(index);
                        group.Add(index);
                    }
                }
                yield return group.ToArray();
            }
        }

        // A slot is occupied when its owner is the player or lies within the outer radius.
        public static bool OccupiesSlot(long owner, Vector3 position, long player, Vector3 origin, float outerRadius)
            => owner == player || StrongboxMap.RangeSquared(origin, position) <= outerRadius * outerRadius;

        // Counts the slots occupied by any member of the group.
        public static int CountSlots((long Player, Vector3 Position)[] slots,
            (long Player, Vector3 Position)[] group, float outerRadius)
            => slots.Count(slot => group.Any(player =>
                OccupiesSlot(slot.Player, slot.Position, player.Player, player.Position, outerRadius)));

        /// <summary>
        /// A deadline of 0 or less means no deadline, so the box never expires.
        /// </summary>
        public static bool SealedExpired(Phase phase, long now, long deadline)
            => phase == Phase.Sealed && deadline > 0 && now >= deadline;

        public static bool Abandoned(Phase phase, bool claimPending, bool preservedLegacyReward,
            bool playersPresent, long now, long lastVisit, long fightSeconds, long rewardSeconds)
        {
            // A box that has never been visited (lastVisit 0) is never abandoned.
            if (playersPresent || lastVisit <= 0) return false;
            if (phase == Phase.Fighting) return now - lastVisit >= fightSeconds;
            // A claimed box resets only while its claim is pending. A preserved legacy reward
            // blocks the reset outside the fight phase only.
            return !preservedLegacyReward && (phase == Phase.Ready || (phase == Phase.Claimed && claimPending))
                && now - lastVisit >= rewardSeconds;
        }

        public static long Deadline(long start, long duration) => start + duration;
    }
}
