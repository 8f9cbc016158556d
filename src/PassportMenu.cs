/*
 * Draws a modal, full-screen badge visibility menu with Unity's immediate-mode GUI and returns one
 * MenuAction per call for the caller to carry out. Draw saves the global GUI state, scales a fixed
 * 1000×720 layout to fit the screen, and hands off to DrawPage. DrawPage renders the mode buttons,
 * the search and Earned-only filters, a two-column tile list with its own scrollbar, a footer
 * summary, and an optional close-confirmation or key-picker overlay. Badge edits go into the
 * caller's BadgeDraft, while this class keeps only view state such as the search text, the filter,
 * the scroll position and a cached filtered list. Open and Closed bracket each showing of the
 * menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuietBadges;

internal sealed class PassportMenu : IDisposable
{
    private MenuTheme _theme;
    /// <summary>
    /// Compared by reference to notice a new catalog list, which rebuilds _knownIds and forces a
    /// refilter.
    /// </summary>
    private IReadOnlyList<BadgeEntry> _lastCatalog;
    /// <summary>
    /// Cached result of the search and Earned-only filters, rebuilt only when _refilter is set.
    /// </summary>
    private readonly List<BadgeEntry> _filtered = new();
    private string[] _knownIds = Array.Empty<string>();
    private string _search = "";
    private bool _earnedOnly = true;
    private bool _confirmClose;
    private bool _searchFocused;
    /// <summary>
    /// Set by Open so the next Draw clears keyboard focus before any control is drawn.
    /// </summary>
    private bool _resetFocus;
    /// <summary>
    /// Starts true so the first Draw builds _filtered.
    /// </summary>
    private bool _refilter = true;
    private Vector2 _scroll;
    /// <summary>
    /// Distance from the thumb's top edge to the pointer when a drag starts, so the thumb stays
    /// under the pointer while dragging.
    /// </summary>
    private float _scrollGrab;
    /// <summary>
    /// Control id the scrollbar last claimed, kept so Closed can release a drag that is still in
    /// progress.
    /// </summary>
    private int _scrollControl;

    public readonly MenuKeyCapture KeyCapture = new();
    /// <summary>
    /// True while the key picker is open or the search field had focus on the last drawn frame.
    /// </summary>
    public bool BlocksMenuShortcut => KeyCapture.IsOpen || _searchFocused;

    /// <summary>
    /// Layout units before scaling; a row is an 80-unit tile plus an 8-unit gap.
    /// </summary>
    private const float Width = 1000f, Height = 720f, Row = 88f;

    public void Open()
    {
        _confirmClose = false;
        _refilter = true;
        _searchFocused = false;
        _resetFocus = true;
        KeyCapture.Cancel();
    }

    public void Closed()
    {
        KeyCapture.Cancel();
        _searchFocused = false;
        // Clears hotControl only when this menu's scrollbar owns it, so a drag cut short by
        // closing doesn't leave the mouse captured.
        if (_scrollControl != 0 && GUIUtility.hotControl == _scrollControl)
            GUIUtility.hotControl = 0;
    }

    /// <summary>
    /// Refuses while a key is being captured. With unsaved changes it raises the confirmation
    /// overlay and returns false; otherwise it returns true.
    /// </summary>
    public bool RequestClose(bool dirty)
    {
        if (KeyCapture.IsOpen) return false;
        _confirmClose = dirty;
        return !dirty;
    }

    public MenuAction Draw(IReadOnlyList<BadgeEntry> catalog, BadgeDraft draft, BadgePolicy applied,
        bool available, string status, string keyLabel)
    {
        // The theme is created on first draw, and Dispose tolerates it never having been created.
        _theme ??= new();
        if (_resetFocus)
        {
            GUI.FocusControl(null);
            _resetFocus = false;
        }

        // GUI globals are saved here and restored in finally, so the caller's GUI state survives
        // even if drawing throws.
        var oldMatrix = GUI.matrix;
        var oldColor = GUI.color;
        var oldEnabled = GUI.enabled;
        var oldDepth = GUI.depth;
        GUI.depth = -1000;
        GUI.enabled = true;
        GUI.color = Color.white;
        // Fits the layout inside the screen minus a 12-pixel margin per side, capped at 1.3× and
        // floored at 0.1×. At 1280×720 that is min(1256/1000, 696/720) = 0.967, so left = (1280 −
        // 966.7) / 2 ≈ 156.7.
        float scale = Mathf.Max(0.1f, Mathf.Min(1.3f,
            Mathf.Min((Screen.width - 24) / Width, (Screen.height - 24) / Height)));
        float left = (Screen.width - Width * scale) / 2;
        float top = (Screen.height - Height * scale) / 2;
        // The dimmed backdrop is drawn in unscaled screen space so it covers the whole screen.
        GUI.matrix = Matrix4x4.identity;
        MenuTheme.Fill(new Rect(0, 0, Screen.width, Screen.height), MenuTheme.C(18, 40, 53, 165));
        GUI.matrix = Matrix4x4.TRS(new Vector3(left, top, 0), Quaternion.identity, new Vector3(scale, scale, 1));
        try { return DrawPage(_theme, catalog, draft, applied, available, status, keyLabel); }
        finally
        {
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
            GUI.enabled = oldEnabled;
            GUI.depth = oldDepth;
        }
    }

    private MenuAction DrawPage(MenuTheme t, IReadOnlyList<BadgeEntry> catalog, BadgeDraft draft,
        BadgePolicy applied, bool available, string status, string keyLabel)
    {
        // This value drives the close button. It is recomputed before the footer so that edits
        // made this frame show there.
        bool dirty = draft.IsDirty(applied);
        // An open overlay disables every page control; controls additionally needs the caller's
        // available flag.
        bool blocked = _confirmClose || KeyCapture.IsOpen;
        bool controls = available && !blocked;
        var action = MenuAction.None;
        // Dark offset panel acts as a drop shadow behind the menu.
        t.Panel(new Rect(5, 8, Width, Height), MenuTheme.C(13, 32, 45, 110), 22);
        t.Panel(new Rect(0, 0, Width, Height), MenuTheme.Ink, 22);
        t.Panel(new Rect(8, 8, 984, 704), MenuTheme.Paper, 16);
        t.PaperDots(new Rect(22, 22, 956, 676));
        t.Font.Draw(new Rect(32, 16, 700, 55), "QUIET BADGES", 48, MenuTheme.Ink);
        t.Font.Draw(new Rect(34, 69, 660, 27), "Your sash. Your choice.", 25, MenuTheme.Muted);
        t.Font.Draw(new Rect(656, 15, 250, 27), "CHANGE MENU KEY", 21, MenuTheme.Muted, TextAnchor.MiddleCenter);
        // Shrinks long key labels to fit about 230 units, since 5520 = 230 × 24. A label 300 units
        // wide at size 24 gets size 18.4.
        float keyFont = Mathf.Min(24, 5520 / Mathf.Max(1, AtlasFont.Width(keyLabel, 24)));
        if (t.Button(new Rect(656, 47, 250, 42), keyLabel, MenuTheme.Blue, !blocked, keyFont))
        {
            // Marking the page blocked right away draws the rest of this frame disabled, beneath
            // the picker.
            KeyCapture.Begin();
            GUI.FocusControl(null);
            blocked = true;
            controls = false;
        }
        // RequestClose runs only on a click, because && short-circuits.
        if (t.Button(new Rect(926, 30, 42, 42), "X", MenuTheme.Orange, !blocked, 27) && RequestClose(dirty))
            action = MenuAction.Close;

        // The last argument highlights the button of the draft's current mode.
        if (t.Button(new Rect(32, 114, 300, 57), "SHOW ALL EARNED", MenuTheme.Blue, controls, 28, draft.Mode == VisibilityMode.Off))
            draft.Mode = VisibilityMode.Off;
        if (t.Button(new Rect(350, 114, 300, 57), "HIDE SELECTED", MenuTheme.Green, controls, 28, draft.Mode == VisibilityMode.Selected))
            draft.Mode = VisibilityMode.Selected;
        if (t.Button(new Rect(668, 114, 300, 57), "HIDE ALL", MenuTheme.Orange, controls, 28, draft.Mode == VisibilityMode.All))
            draft.Mode = VisibilityMode.All;

        t.Panel(new Rect(32, 195, 550, 43), MenuTheme.C(217, 210, 181, 255), 8);
        t.Panel(new Rect(34, 197, 546, 39), MenuTheme.C(255, 251, 233, 255), 6);
        GUI.enabled = controls;
        // The name is checked later for the placeholder text and for _searchFocused.
        GUI.SetNextControlName("QuietBadges.Search");
        string search = GUI.TextField(new Rect(33, 195, 549, 43), _search, 100, t.Search);
        GUI.enabled = true;
        if (search != _search) { _search = search; _refilter = true; }
        // The placeholder shows only while the field is empty and unfocused.
        if (_search.Length == 0 && GUI.GetNameOfFocusedControl() != "QuietBadges.Search")
            t.Font.Draw(new Rect(48, 195, 470, 43), "Search badges...", 24, MenuTheme.Muted);
        if (_search.Length > 0)
        {
            t.Font.Draw(new Rect(549, 195, 25, 43), "X", 20, MenuTheme.Muted, TextAnchor.MiddleCenter);
            GUI.enabled = controls;
            // An invisible button over the drawn X clears the search and drops focus.
            if (GUI.Button(new Rect(545, 198, 32, 37), GUIContent.none, GUIStyle.none))
            {
                _search = "";
                _refilter = true;
                GUI.FocusControl(null);
            }
            GUI.enabled = true;
        }
        t.Check(new Rect(608, 203, 27, 27), _earnedOnly, true);
        t.Font.Draw(new Rect(647, 195, 170, 43), "Earned only", 25, MenuTheme.Ink);
        GUI.enabled = controls;
        // An invisible button spanning the checkbox and its label toggles the filter.
        if (GUI.Button(new Rect(604, 195, 214, 43), GUIContent.none, GUIStyle.none))
        {
            _earnedOnly = !_earnedOnly;
            _refilter = true;
        }
        GUI.enabled = true;

        if (t.Button(new Rect(838, 195, 130, 43), "Refresh", MenuTheme.Blue, controls, 24))
            action = MenuAction.Refresh;
        // Any new list object triggers a rebuild, even one with the same contents.
        if (!ReferenceEquals(catalog, _lastCatalog))
        {
            _lastCatalog = catalog;
            _knownIds = catalog.Select(b => b.Id).ToArray();
            _refilter = true;
        }

        if (_refilter)
        {
            _filtered.Clear();
            foreach (var badge in catalog)
            {
                // Keeps a badge when it passes the Earned-only check and the search is empty or
                // appears case-insensitively in its Label or Id.
                if ((!_earnedOnly || badge.Earned) &&
                    (_search.Length == 0 || badge.Label.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                     badge.Id.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0))
                    _filtered.Add(badge);
            }
            // Every refilter scrolls back to the top.
            _scroll = Vector2.zero;
            _refilter = false;
        }

        t.Font.Draw(new Rect(34, 249, 470, 29), "CHECK A BADGE TO HIDE IT", 23, MenuTheme.Ink);
        t.Font.Draw(new Rect(598, 249, 368, 29), _filtered.Count + " badges shown",
            22, MenuTheme.Muted, TextAnchor.MiddleRight);
        var listArea = new Rect(32, 286, 936, 295);
        // Rows round up for two columns, so 7 badges give 4 rows and content = max(295, 4 × 88 −
        // 8) = 344, a scroll range of 49.
        int rows = (_filtered.Count + 1) / 2;
        float content = Mathf.Max(listArea.height, rows * Row - 8);
        bool scrolling = content > listArea.height;
        // One wheel notch moves the list by 30 units times the event's delta, clamped to the
        // scroll range.
        if (!blocked && Event.current.type == EventType.ScrollWheel && listArea.Contains(Event.current.mousePosition))
        {
            _scroll.y = Mathf.Clamp(_scroll.y + Event.current.delta.y * 30, 0, content - listArea.height);
            Event.current.Use();
        }
        // The scroll is clamped again every frame because content can shrink after a refilter.
        _scroll.y = Mathf.Clamp(_scroll.y, 0, Mathf.Max(0, content - listArea.height));
        GUI.BeginGroup(listArea);
        // Only visible rows are drawn. The 295-unit view holds about 3.4 rows, and partial rows at
        // both ends need up to 5. At scroll 100, first = 1 and rows 1 to 5 are drawn.
        int first = Mathf.Max(0, (int)(_scroll.y / Row));
        int last = Mathf.Min(rows, first + 5);
        for (int row = first; row < last; row++)
            for (int column = 0; column < 2; column++)
            {
                // Tiles fill row by row, so an odd count leaves the last row with a single tile.
                int index = row * 2 + column;
                if (index >= _filtered.Count) break;
                DrawTile(t, new Rect(column * 465, row * Row - _scroll.y, 450, 80), _filtered[index], draft, controls);
            }
        // The message tells an empty catalog apart from a filter that matched nothing.
        if (_filtered.Count == 0)
        {
            t.Font.Draw(new Rect(25, 81, 886, 48), catalog.Count == 0 ? "YOUR BADGES WILL APPEAR HERE" : "NO MATCHING BADGES",
                33, MenuTheme.Ink, TextAnchor.MiddleCenter);
            t.Font.Draw(new Rect(25, 131, 886, 42),
                catalog.Count == 0 ? "Enter the airport, then press Refresh." : "Try another search or turn off Earned only.",
                26, MenuTheme.Muted, TextAnchor.MiddleCenter);
        }
        GUI.EndGroup();
        if (scrolling)
        {
            var rail = new Rect(958, 286, 10, 295);
            t.Panel(rail, MenuTheme.C(217, 210, 181, 255), 5);
            // The thumb height matches the visible share of the content, with a minimum of 30. For
            // content 344 it is 295 × 295 / 344 ≈ 253.
            float thumbHeight = Mathf.Max(30, listArea.height * listArea.height / content);
            var thumb = new Rect(rail.x, rail.y + _scroll.y / (content - listArea.height) * (rail.height - thumbHeight),
                rail.width, thumbHeight);
            t.Panel(thumb, MenuTheme.Blue, 5);
            // The id is requested every frame in the same order, so Unity returns the same id
            // while the layout stays unchanged.
            int control = GUIUtility.GetControlID("QuietBadges.Scroll".GetHashCode(), FocusType.Passive);
            _scrollControl = control;
            var current = Event.current;
            if (!blocked && current.type == EventType.MouseDown && current.button == 0 && rail.Contains(current.mousePosition))
            {
                GUIUtility.hotControl = control;
                // Pressing on the thumb keeps the grab offset. Pressing elsewhere on the rail
                // centres the thumb on the pointer and jumps there.
                _scrollGrab = thumb.Contains(current.mousePosition) ? current.mousePosition.y - thumb.y : thumbHeight / 2;
                _scroll.y = Mathf.Clamp01((current.mousePosition.y - rail.y - _scrollGrab) / (rail.height - thumbHeight)) * (content - listArea.height);
                current.Use();
            }
            // Drags update the scroll only while this control holds hotControl, and MouseUp
            // releases it.
            if (!blocked && GUIUtility.hotControl == control)
            {
                if (current.type == EventType.MouseDrag)
                {
                    _scroll.y = Mathf.Clamp01((current.mousePosition.y - rail.y - _scrollGrab) / (rail.height - thumbHeight)) * (content - listArea.height);
                    current.Use();
                }
                if (current.type == EventType.MouseUp)
                {
                    GUIUtility.hotControl = 0;
                    current.Use();
                }
            }
        }

        // These counts cover the whole catalog, not just the filtered list, and include earned
        // badges only.
        int earned = 0, hidden = 0;
        foreach (var badge in catalog)
            if (badge.Earned)
            {
                earned++;
                if (draft.IsHidden(badge.Id)) hidden++;
            }
        dirty = draft.IsDirty(applied);
        MenuTheme.Fill(new Rect(32, 598, 936, 2), MenuTheme.C(211, 205, 178, 255));
        t.Font.Draw(new Rect(34, 604, 554, 32), hidden + " of " + earned + " earned badges will be hidden",
            25, MenuTheme.Ink);
        t.Font.Draw(new Rect(600, 604, 366, 32), dirty ? "UNSAVED CHANGES" : "SETTINGS SAVED",
            22, dirty ? MenuTheme.Orange : MenuTheme.Green, TextAnchor.MiddleRight);
        if (t.Button(new Rect(32, 646, 242, 46), "Clear selection", MenuTheme.Orange, controls, 26))
            draft.Clear();
        if (t.Button(new Rect(290, 646, 156, 46), "Revert", MenuTheme.Blue, controls && dirty, 26))
            draft.Reset(applied);
        t.Font.Draw(new Rect(464, 646, 230, 46), status, 20, available ? MenuTheme.Muted : MenuTheme.Orange);
        if (t.Button(new Rect(716, 646, 252, 46), "Apply changes", MenuTheme.Green, controls && dirty, 28))
            action = MenuAction.Apply;

        // The confirmation overlay is drawn last so it sits on top. Its buttons ignore blocked,
        // but Apply & close still needs available.
        if (_confirmClose)
        {
            t.Panel(new Rect(8, 8, 984, 704), MenuTheme.C(22, 43, 52, 190), 16);
            t.Panel(new Rect(194, 228, 612, 252), MenuTheme.Ink, 18);
            t.Panel(new Rect(200, 234, 600, 240), MenuTheme.Paper, 14);
            t.Font.Draw(new Rect(226, 254, 548, 49), "SAVE YOUR CHANGES?", 38, MenuTheme.Ink, TextAnchor.MiddleCenter);
            t.Font.Draw(new Rect(226, 310, 548, 32), "Your sash has not changed yet.", 26, MenuTheme.Muted, TextAnchor.MiddleCenter);
            if (t.Button(new Rect(226, 382, 172, 52), "Keep editing", MenuTheme.Blue, true, 24)) _confirmClose = false;
            if (t.Button(new Rect(414, 382, 140, 52), "Discard", MenuTheme.Orange, true, 24))
                action = MenuAction.Close;
            if (t.Button(new Rect(570, 382, 204, 52), "Apply & close", MenuTheme.Green, available, 24))
                action = MenuAction.ApplyAndClose;
        }
        // Any action chosen earlier in this frame is replaced by the picker's result.
        if (KeyCapture.IsOpen)
            action = DrawKeyPicker(t);

        // Reads false while an overlay is open, even if the field still holds focus.
        _searchFocused = !blocked && GUI.GetNameOfFocusedControl() == "QuietBadges.Search";
        // Mouse, wheel and key events that reach this point are consumed so they don't fall
        // through to GUI drawn behind the menu.
        if (Event.current.isMouse || Event.current.type == EventType.ScrollWheel || Event.current.isKey)
            Event.current.Use();
        return action;
    }

    private MenuAction DrawKeyPicker(MenuTheme t)
    {
        t.Panel(new Rect(8, 8, 984, 704), MenuTheme.C(22, 43, 52, 190), 16);
        t.Panel(new Rect(174, 190, 652, 340), MenuTheme.Ink, 18);
        t.Panel(new Rect(180, 196, 640, 328), MenuTheme.Paper, 14);
        t.Font.Draw(new Rect(206, 213, 588, 50), "CHOOSE YOUR MENU KEY", 38, MenuTheme.Ink, TextAnchor.MiddleCenter);
        t.Font.Draw(new Rect(206, 269, 588, 30), "Press a key. Add Ctrl, Alt or Shift if you want.",
            23, MenuTheme.Muted, TextAnchor.MiddleCenter);
        t.Panel(new Rect(206, 316, 588, 64), MenuTheme.C(222, 234, 205, 255), 10);
        // Same fitting as the menu-key button, here to the 558-unit label area (17856 = 558 × 32).
        float font = Mathf.Min(32, 17856 / Mathf.Max(1, AtlasFont.Width(KeyCapture.Label, 32)));
        t.Font.Draw(new Rect(221, 316, 558, 64), KeyCapture.Label, font, MenuTheme.Ink, TextAnchor.MiddleCenter);
        t.Font.Draw(new Rect(206, 390, 588, 34),
            KeyCapture.Error.Length > 0 ? KeyCapture.Error : "Esc cancels. Badge choices are saved separately.",
            22, KeyCapture.Error.Length > 0 ? MenuTheme.Orange : MenuTheme.Muted, TextAnchor.MiddleCenter);
        // This only stages F8 without modifiers; Save key still has to be pressed.
        if (t.Button(new Rect(206, 448, 178, 48), "Reset to F8", MenuTheme.Blue, true, 25))
            KeyCapture.Capture(KeyCode.F8, Array.Empty<KeyCode>());
        if (t.Button(new Rect(400, 448, 154, 48), "Cancel", MenuTheme.Orange, true, 25))
            KeyCapture.Cancel();
        if (t.Button(new Rect(570, 448, 224, 48), "Save key", MenuTheme.Green, KeyCapture.HasCandidate, 27))
            return MenuAction.SaveKey;
        return MenuAction.None;
    }

    private void DrawTile(MenuTheme t, Rect rect, BadgeEntry badge, BadgeDraft draft, bool enabled)
    {
        bool hidden = draft.IsHidden(badge.Id);
        // Hover highlighting applies only while the tiles are enabled.
        bool hover = enabled && rect.Contains(Event.current.mousePosition);
        t.Panel(rect, hidden ? MenuTheme.Green : MenuTheme.C(212, 202, 169, 255), 10);
        t.Panel(new Rect(rect.x + 2, rect.y + 2, rect.width - 4, rect.height - 4),
            hidden ? MenuTheme.C(222, 234, 205, 255) : hover ? MenuTheme.C(255, 250, 230, 255) : MenuTheme.C(239, 230, 199, 255), 8);
        var icon = new Rect(rect.x + 13, rect.y + 14, 51, 51);
        // The texture is drawn only on Repaint events, because drawing produces no output during
        // other events.
        if (badge.Icon != null && Event.current.type == EventType.Repaint)
        {
            // Fit the icon without squashing it.
            var color = GUI.color;
            GUI.color = badge.Earned ? Color.white : MenuTheme.C(164, 160, 142, 255);
            // Aspect ratio of the UV sub-rectangle in pixels. At ratio 2 the 51-unit box becomes
            // 51×25.5, shifted down by 12.75 to stay centred.
            float ratio = badge.Icon.width * badge.IconUv.width / (badge.Icon.height * badge.IconUv.height);
            if (ratio > 1) { icon.height /= ratio; icon.y += (51 - icon.height) / 2; }
            else { icon.width *= ratio; icon.x += (51 - icon.width) / 2; }
            GUI.DrawTextureWithTexCoords(icon, badge.Icon, badge.IconUv, true);
            GUI.color = color;
        }
        else if (badge.Icon == null)
        {
            // Without an icon, a rounded placeholder with a letter stands in, gold for earned
            // badges and grey otherwise.
            t.Panel(icon, badge.Earned ? MenuTheme.Gold : MenuTheme.C(192, 189, 164, 255), 25);
            t.Font.Draw(icon, "B", 33, MenuTheme.Paper, TextAnchor.MiddleCenter);
        }
        t.Font.Draw(new Rect(rect.x + 78, rect.y + 9, 276, 34), badge.Label, 27, MenuTheme.Ink);
        t.Font.Draw(new Rect(rect.x + 79, rect.y + 43, 268, 24), badge.Earned ? "Earned" : "Not earned yet",
            20, MenuTheme.Muted);
        t.Check(new Rect(rect.x + 394, rect.y + 11, 30, 30), hidden, enabled);
        t.Font.Draw(new Rect(rect.x + 365, rect.y + 45, 82, 24), hidden ? "Hidden" : "Visible",
            20, hidden ? MenuTheme.Green : MenuTheme.Muted, TextAnchor.MiddleCenter);
        GUI.enabled = enabled;
        // The invisible button covers the whole tile and is drawn after the visuals. Toggle also
        // receives every catalog id, not just the filtered ones.
        if (GUI.Button(rect, GUIContent.none, GUIStyle.none)) draft.Toggle(badge.Id, _knownIds);
        GUI.enabled = true;
    }

    /// <summary>
    /// Releases the theme only if Draw ever created it.
    /// </summary>
    public void Dispose() => _theme?.Dispose();
}
