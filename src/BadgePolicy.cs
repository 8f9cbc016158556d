/*
 * An immutable, parsed pair of a hide mode and a set of badge ids, which answers whether a badge
 * is displayed as locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuietBadges
{
    public sealed class BadgePolicy
    {
        private readonly HashSet<string> _hidden;
        public VisibilityMode Mode { get; }
        /// <summary>
        /// Each read returns a new array, so callers cannot change the policy's set.
        /// </summary>
        public IReadOnlyCollection<string> HiddenIds => _hidden.ToArray();

        public BadgePolicy(VisibilityMode mode, string hiddenIds)
        {
            Mode = mode;
            // Ids may be separated by commas, semicolons or line breaks. Entries are trimmed,
            // blanks are dropped and duplicates are merged, so " a;;b , a" yields a and b.
            _hidden = new HashSet<string>((hiddenIds ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length != 0), StringComparer.Ordinal);
        }

        public bool ShouldHide(string id) => Mode == VisibilityMode.All || (Mode == VisibilityMode.Selected && _hidden.Contains(id));
        public bool LockedForDisplay(bool earnedStateIsLocked, string id, bool isLocalOwner) => earnedStateIsLocked || (isLocalOwner && ShouldHide(id));

        // Keep unrelated explicit hides while changing only the selected badge.
        public string WithSelection(string id, bool hidden)
        {
            var next = new HashSet<string>(_hidden, StringComparer.Ordinal);
            if (hidden) next.Add(id); else next.Remove(id);
            return string.Join(",", next.OrderBy(s => s, StringComparer.Ordinal));
        }
    }
}
