/*
 * Remembers which equipment objects were used under the current ring key, so each counts once
 * until the key changes or a battle is replayed.
 */
using System.Collections.Generic;

namespace EvdaZa
{
    // Tracks which equipment instances were used under the current ring key, compared by identity.
    // A replayed battle or a different key starts a fresh set.
    internal sealed class RingPermitLedger
    {
        string ring = "";
        readonly HashSet<object> used = new HashSet<object>(new IdentityComparer());

        internal void BeginBattle(string key, bool replay)
        {
            if (replay || ring != key)
            {
                ring = key;
                used.Clear();
            }
        }

        /// <summary>
        /// Under a different key nothing counts as used, so any equipment is available.
        /// </summary>
        internal bool Available(string key, object equipment) => ring != key || !used.Contains(equipment);

        internal void MarkUsed(string key, object equipment)
        {
            if (ring != key)
            {
                ring = key;
                used.Clear();
            }
            used.Add(equipment);
        }

        sealed class IdentityComparer : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            /// <summary>
            /// Reference identity keeps two distinct objects that compare as equal tracked
            /// separately.
            /// </summary>
            public int GetHashCode(object value) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
        }
    }
}
