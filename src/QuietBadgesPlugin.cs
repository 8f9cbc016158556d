/*
 * Hides earned badges from the characters' sashes and offers an in-game menu for choosing which
 * ones. Awake binds the settings and seeds the static DisplayPatch.Policy that the patched badge
 * hook reads, then builds the input bridge and the menu. Update opens and closes the menu on the
 * shortcut, OnGUI draws it and acts on the one action it returns, and Apply moves the draft into
 * the policy and the settings before asking the game to rebuild. Patching and the bridge can fail
 * separately: with no bridge the menu never opens, and with no patch it opens but Available is
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QuietBadges;

/// <summary>
/// The plugin that the mod loader creates. It binds the settings, patches the sash builder, and
/// joins the input protection and the menu.
/// </summary>
[BepInPlugin(Guid, "Quiet Badges", "1.0.0")]
public sealed class QuietBadgesPlugin : BaseUnityPlugin
{
    public const string Guid = "solvelia.quietbadges";

    /// <summary>
    /// Its id is the plugin Guid, and OnDestroy unpatches by that id, so only the patches made here
    /// are removed.
    /// </summary>
    private readonly Harmony _harmony = new(Guid);
    private ConfigEntry<VisibilityMode> _mode;
    private ConfigEntry<string> _hidden;
    private ConfigEntry<KeyboardShortcut> _menuKey;
    private GameBindings _api;
    private bool _patched;
    private ModalInputBridge _bridge;
    private PassportMenu _menu;
    private BadgeDraft _draft;
    private IReadOnlyList<BadgeEntry> _catalog = Array.Empty<BadgeEntry>();
    private string _status = "Ready.";
    private bool _open;

    /// <summary>
    /// Hiding works only while the sash builder is patched and no failure has stopped it.
    /// </summary>
    private bool Available => _patched && !DisplayPatch.Faulted;

    private void Awake()
    {
        _mode = Config.Bind("Badges", "Mode", VisibilityMode.Off, "Off shows every earned badge, Selected hides the listed ones, All hides every earned badge.");
        _hidden = Config.Bind("Badges", "HiddenIds", "", "Badge ids hidden in Selected mode, separated by commas.");
        _menuKey = Config.Bind("Menu", "MenuKey", new KeyboardShortcut(KeyCode.F8), "The key, with its modifiers, that opens and closes the menu.");
        // Policy and ReportFailure are set before the hook is patched, so the patched method has
        // both from its first call.
        DisplayPatch.Policy = new BadgePolicy(_mode.Value, _hidden.Value);
        DisplayPatch.ReportFailure = Report;
        _draft = new BadgeDraft(DisplayPatch.Policy);
        try
        {
            _api = GameBindings.Discover();
            DisplayPatch.Api = _api;
            // If Discover succeeds but Patch throws, _api stays set, so the menu can still list
            // badges while Available is false.
            _harmony.Patch(_api.BadgeHook.Method, transpiler: new HarmonyMethod(AccessTools.Method(typeof(DisplayPatch), nameof(DisplayPatch.Transpiler))));
            _patched = true;
        }
        catch (Exception ex)
        {
            Report("Hiding is off: " + ex.GetBaseException().Message);
        }
        try
        {
            _bridge = new ModalInputBridge(Report);
        }
        catch (Exception ex)
        {
            // This is only logged: with no bridge, Update returns at once, so the menu never opens
            // to show a status.
            Logger.LogError("The menu is unavailable: " + ex.GetBaseException().Message);
        }
        _menu = new PassportMenu();
    }

    private void Report(string message)
    {
        Logger.LogError(message);
        _status = message;
    }

    private void Update()
    {
        if (_bridge == null) return;
        _bridge.Tick();
        if (_open && !_bridge.Blocking) Close();
        if (_menu.BlocksMenuShortcut || !_menuKey.Value.IsDown()) return;
        // A second press closes the menu only when RequestClose allows it, and it is told whether
        // the draft still differs from the applied policy.
        if (!_open) Open();
        else if (_menu.RequestClose(_draft.IsDirty(DisplayPatch.Policy))) Close();
    }

    private void Open()
    {
        try
        {
            _bridge.Open();
        }
        catch (Exception ex)
        {
            Report(ex.GetBaseException().Message);
            // On failure _open stays false, and the message waits in _status until the menu next
            // opens.
            return;
        }
        _open = true;
        _menu.Open();
        // Each opening drops edits that were never applied and starts again from the live policy.
        _draft.Reset(DisplayPatch.Policy);
        ReadCatalog();
    }

    private void Close()
    {
        _open = false;
        _menu.Closed();
        _bridge.Close();
    }

    private bool ReadCatalog()
    {
        if (_api == null || !_api.CanRefresh()) return false;
        _catalog = _api.Catalog();
        return true;
    }

    private void OnGUI()
    {
        if (!_open) return;
        Event current = Event.current;
        if (_menu.KeyCapture.IsOpen && current.type == EventType.KeyDown)
        {
            _menu.KeyCapture.Capture(current.keyCode, MenuKeyCapture.ModifierKeys.Where(UnityInput.Current.GetKey));
            // The event is used so that the menu's controls, drawn after this, do not also act on
            // the captured key.
            current.Use();
        }
        KeyboardShortcut key = _menuKey.Value;
        switch (_menu.Draw(_catalog, _draft, DisplayPatch.Policy, Available, _status, MenuKeyCapture.Format(key.MainKey, key.Modifiers)))
        {
            case MenuAction.Close:
                Close();
                break;
            case MenuAction.Refresh:
                _status = ReadCatalog() ? "Badges refreshed." : "Badges are not ready yet.";
                break;
            case MenuAction.Apply:
                Apply();
                break;
            case MenuAction.ApplyAndClose:
                Apply();
                Close();
                break;
            case MenuAction.SaveKey:
                SaveKey();
                break;
        }
    }

    private void Apply()
    {
        DisplayPatch.Policy = _draft.Snapshot();
        _mode.Value = DisplayPatch.Policy.Mode;
        _hidden.Value = _draft.SelectionCsv;
        // Set before the rebuild, so a failure that the rebuild reports is not overwritten.
        _status = "Changes applied.";
        // The rebuild runs only when the game can refresh and has local data; otherwise only the
        // policy and the settings change here.
        if (_api != null && _api.CanRefresh() && _api.LocalData() is { } local) _api.Refresh(local);
    }

    private void SaveKey()
    {
        MenuKeyCapture capture = _menu.KeyCapture;
        try
        {
            _menuKey.Value = new KeyboardShortcut(capture.MainKey, capture.Modifiers);
            capture.Cancel();
        }
        catch (Exception ex)
        {
            // On failure the capture stays open and shows the error, because Cancel runs only
            // after a successful save.
            capture.Error = "The key could not be saved: " + ex.GetBaseException().Message;
        }
    }

    private void OnDestroy()
    {
        _bridge?.Dispose();
        _menu.Dispose();
        _harmony.UnpatchAll(_harmony.Id);
    }
}
