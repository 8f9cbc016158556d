/*
 * Holds an editable copy of a policy's mode and hidden ids. It can be compared with an applied
 * policy, reset to one, or turned into a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuietBadges
{
    public sealed class BadgeDraft
    {
        private readonly HashSet<string> _hidden = new HashSet<string>(StringComparer.Ordinal);

        public BadgeDraft(BadgePolicy applied) => Reset(applied);

        public VisibilityMode Mode { get; set; }
        public int SelectionCount => _hidden.Count;

        public void Reset(BadgePolicy applied) { Mode = applied.Mode; _hidden.Clear(); _hidden.UnionWith(applied.HiddenIds); }
        public bool IsDirty(BadgePolicy applied) => Mode != applied.Mode || !_hidden.SetEquals(applied.HiddenIds);
        public bool IsHidden(string id) => Mode == VisibilityMode.All || (Mode == VisibilityMode.Selected && _hidden.Contains(id));

        public void Toggle(string id, IEnumerable<string> knownIds)
        {
            // Toggling one badge while another mode is active converts the current
            // view into an explicit selection before the badge is flipped.
            bool hidden = IsHidden(id);
            // Starting from All, every known id is hidden first and the toggled id is then
            // removed, so all badges but that one stay hidden. Starting from Off, the set begins
            // empty and gets only that id.
            if (Mode != VisibilityMode.Selected) { _hidden.Clear(); if (Mode == VisibilityMode.All) _hidden.UnionWith(knownIds); }
            Mode = VisibilityMode.Selected;
            if (hidden) _hidden.Remove(id); else _hidden.Add(id);
        }

        /// <summary>
        /// Ordinal sorting makes the text, and so Snapshot, independent of the order in which ids
        /// were toggled.
        /// </summary>
        public string SelectionCsv => string.Join(",", _hidden.OrderBy(s => s, StringComparer.Ordinal));
        public void Clear() { _hidden.Clear(); Mode = VisibilityMode.Selected; }
        public BadgePolicy Snapshot() => new BadgePolicy(Mode, SelectionCsv);
    }
}
