/*
 * Reaches into the game's compiled types by name through reflection, checks their shape, and
 * exposes the local player's badge data, a sorted badge catalog and a way to recompute badge
 * status. Discover must run first; it fills every binding or throws NotSupportedException when a
 * type, member or signature does not match. Other members then go through the cached GetMember
 * lookup. The same file holds MenuKeyCapture, a small state machine that records a key plus its
 * held modifiers between Begin and Capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QuietBadges;

internal sealed class GameBindings
{
    /// <summary>
    /// Misses are cached as null too, so a member that does not exist is looked up only once per
    /// type and name.
    /// </summary>
    static readonly Dictionary<(Type type, string name), MemberInfo?> Members = new();

    internal static object? GetMember(Type type, object? instance, string name)
    {
        (Type, string) key = (type, name);
        // A field with the name is preferred, and a property is tried only when no field matches.
        if (!Members.TryGetValue(key, out MemberInfo? member))
            Members.Add(key, member = AccessTools.Field(type, name) ?? (MemberInfo?)AccessTools.Property(type, name));
        // Gives null when neither a field nor a property was found; a null instance reads static
        // members.
        return member switch
        {
            FieldInfo f => f.GetValue(instance),
            PropertyInfo p => p.GetValue(instance),
            _ => null,
        };
    }
    /// <summary>
    /// Uses the runtime type, so members declared on a derived type are found.
    /// </summary>
    internal static object? GetMember(object instance, string name) => GetMember(instance.GetType(), instance, name);

    public Type CharacterType = null!;
    public Type CharacterDataType = null!;
    public MethodInfo SetBadgeStatus = null!;
    public BadgeBuildHook BadgeHook = null!;
    public MethodInfo BadgeLockedGetter = null!;
    public FieldInfo BadgeStatus = null!;
    Type _guiType = null!;
    Func<bool>? _statsReady;

    public static GameBindings Discover()
    {
        // Steps run in order: resolve types, resolve members, check their signatures, then resolve
        // the hook, which needs all three members.
        GameBindings b = new()
        {
            CharacterType = RequireType("Character"),
            CharacterDataType = RequireType("CharacterData"),
        };
        Type badgeDataType = RequireType("BadgeData");
        b._guiType = RequireType("GUIManager");

        b.SetBadgeStatus = AccessTools.DeclaredMethod(b.CharacterDataType, "SetBadgeStatus", Type.EmptyTypes)
            ?? throw new NotSupportedException("CharacterData.SetBadgeStatus() was not found.");
        b.BadgeLockedGetter = AccessTools.PropertyGetter(badgeDataType, "IsLocked")
            ?? throw new NotSupportedException("BadgeData.IsLocked was not found.");
        b.BadgeStatus = AccessTools.Field(b.CharacterDataType, "badgeStatus")
            ?? throw new NotSupportedException("CharacterData.badgeStatus was not found.");
        // Rejects any mismatch up front, so later Invoke calls and the bool cast in IsLocked can
        // assume instance methods, a void SetBadgeStatus, a bool IsLocked and a bool[] status
        // field.
        if (b.SetBadgeStatus.IsStatic || b.SetBadgeStatus.ReturnType != typeof(void) ||
            b.BadgeLockedGetter.IsStatic || b.BadgeLockedGetter.ReturnType != typeof(bool) ||
            b.BadgeStatus.FieldType != typeof(bool[]))
            throw new NotSupportedException("PEAK's badge API shape differs from the researched version.");
        b.BadgeHook = BadgeBuildHook.Resolve(b.SetBadgeStatus, b.BadgeLockedGetter, b.BadgeStatus);
        // The stats-ready check is bound only when the hook reports an owner field; otherwise
        // _statsReady stays null and CanRefresh skips that gate.
        if (b.BadgeHook.OwnerField != null)
        {
            Type achievements = RequireType("AchievementManager");
            MethodInfo? statsReady = AccessTools.PropertyGetter(achievements, "GotStats");
            if (statsReady == null || !statsReady.IsStatic || statsReady.ReturnType != typeof(bool) || statsReady.GetParameters().Length != 0)
                throw new NotSupportedException("AchievementManager.GotStats has changed; hiding is disabled.");
            // The earlier checks (static, bool return, no parameters) are what make this
            // Func<bool> delegate valid.
            b._statsReady = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), statsReady);
        }
        return b;
    }

    /// <summary>
    /// Types are looked up only in the Assembly-CSharp assembly, by their plain name.
    /// </summary>
    static Type RequireType(string name) =>
        Type.GetType(name + ", Assembly-CSharp") ?? throw new NotSupportedException("PEAK type missing: " + name);

    /// <summary>The game's own local player (`Character.localCharacter.data`).</summary>
    public object? LocalData()
    {
        object? character = GetMember(CharacterType, null, "localCharacter");
        // A Unity object that was destroyed tests false through its bool conversion, so a stale
        // localCharacter yields null instead of its data.
        if (character != null && (character is not Object u || u)) return GetMember(character, "data");
        return null;
    }
    /// <summary>True when `data` belongs to the local player.</summary>
    public bool IsLocalData(object? data)
    {
        object? local = LocalData();
        // Without a local character, falls back to asking the Character component beside data
        // whether IsLocal is true; otherwise compares by reference.
        return local == null ? data is Component c && c.GetComponent(CharacterType) is { } ch && GetMember(ch, "IsLocal") is true : local == data;
    }

    public bool IsLocked(object badge) => (bool)BadgeLockedGetter.Invoke(badge, null)!;
    public bool CanRefresh()
    {
        // Blocks refresh until stats are reported loaded, then requires a live GUI instance and
        // badge manager with a non-empty badgeData array.
        if (_statsReady != null && !_statsReady()) return false;
        object? manager = GetMember(_guiType, null, "instance") is { } g && (g is not Object g2 || g2) ? GetMember(g, "mainBadgeManager") : null;
        return manager != null && (manager is not Object m || m) && GetMember(manager, "badgeData") is Array { Length: > 0 };
    }
    /// <summary>The badge's `linkedAchievement`, or its asset name when that is NONE.</summary>
    public static string BadgeId(object badge)
    {
        object? value = GetMember(badge, "linkedAchievement");
        // An achievement value whose text is "NONE" falls back to the asset name; a non-Unity
        // badge with no achievement gives an empty id.
        return value != null && value.ToString() != "NONE" ? value.ToString()! : (badge as Object)?.name ?? "";
    }
    public List<BadgeEntry> Catalog()
    {
        List<BadgeEntry> result = new();
        // Ordinal set, so ids differing only in case stay separate; for a repeated id the first
        // badge wins.
        HashSet<string> ids = new(StringComparer.Ordinal);
        object? gui = GetMember(_guiType, null, "instance");
        object? manager = gui == null ? null : GetMember(gui, "mainBadgeManager");
        object? rawData = manager == null ? null : GetMember(manager, "badgeData");
        // Any missing link in the instance, manager or badgeData chain yields an empty list.
        if (rawData is not Array data) return result;
        foreach (object? badge in data)
        {
            if (badge == null || (badge is Object b && !b)) continue;
            string id = BadgeId(badge);
            if (id.Length == 0 || !ids.Add(id)) continue;
            string name = GetMember(badge, "displayName") as string ?? "";
            if (string.IsNullOrWhiteSpace(name))
                name = Regex.Replace(id.Replace("_", " "), "(?<=[a-z])(?=[A-Z])", " ");
            BadgeEntry entry = new() { Id = id, Label = name, Earned = !IsLocked(badge) };
            object? icon = GetMember(badge, "icon");
            // A plain Texture is used as is with the full default UV; a Sprite replaces it below
            // with its atlas texture.
            entry.Icon = icon as Texture;
            if (icon is Sprite sprite)
            {
                // If reading the sprite's texture rectangle throws a UnityException, the icon is
                // dropped and the row has no image.
                try
                {
                    Rect r = sprite.textureRect;
                    entry.Icon = sprite.texture;
                    // Normalises the sprite's pixel rectangle to 0..1 UVs, for example a 64x64
                    // rect at (64,0) on a 256x128 texture gives (0.25, 0, 0.25, 0.5).
                    entry.IconUv = new Rect(r.x / sprite.texture.width, r.y / sprite.texture.height,
                        r.width / sprite.texture.width, r.height / sprite.texture.height);
                }
                catch (UnityException) { entry.Icon = null; }
            }
            result.Add(entry);
        }
        // Earned first, then by name
        return result.OrderByDescending(r => r.Earned).ThenBy(r => r.Label, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// data must be a CharacterData instance; the call runs the game's own status recomputation
    /// with no arguments.
    /// </summary>
    public void Refresh(object data) => SetBadgeStatus.Invoke(data, null);
}

/// <remarks>Captures the next key press, with the modifiers held, as a new key binding.</remarks>
internal sealed class MenuKeyCapture
{
    /// <summary>
    /// AltGr is not in this list but IsModifier still counts it as a modifier.
    /// </summary>
    public static readonly KeyCode[] ModifierKeys = { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand, KeyCode.RightCommand, KeyCode.LeftWindows, KeyCode.RightWindows };
    public bool IsOpen { get; private set; }
    public KeyCode MainKey { get; private set; }
    public KeyCode[] Modifiers { get; private set; } = Array.Empty<KeyCode>();
    public string Error { get; set; } = "";
    /// <summary>
    /// default KeyCode is None, so no candidate exists until Capture stores a real key.
    /// </summary>
    public bool HasCandidate => MainKey != default;
    public string Label => HasCandidate ? Format(MainKey, Modifiers) : "Press your new key...";

    public void Begin() { IsOpen = true; MainKey = default; Modifiers = Array.Empty<KeyCode>(); Error = ""; }
    public void Cancel() => IsOpen = false;
    public static bool IsModifier(KeyCode key) => Array.IndexOf(ModifierKeys, key) >= 0 || key == KeyCode.AltGr;

    /// <summary>Escape cancels; modifier keys and mouse or joystick buttons are not taken as the main key.</summary>
    public bool Capture(KeyCode key, IEnumerable<KeyCode> heldModifiers)
    {
        // Returning false means the key was not used, so callers may handle it elsewhere.
        if (!IsOpen || key == default) return false;
        if (key == KeyCode.Escape) { Cancel(); return true; }
        // Mouse and joystick codes all come at or after Mouse0 in the enum, so one comparison
        // excludes them.
        if (IsModifier(key) || key >= KeyCode.Mouse0) return false;
        MainKey = key;
        // Sorting by enum value gives the same modifier list whatever order the keys were pressed
        // in.
        Modifiers = heldModifiers.Where(IsModifier).Distinct().OrderBy(k => (int)k).ToArray();
        Error = "";
        return true;
    }

    /// <summary>
    /// Modifiers come first and the main key last, for example LeftControl with K gives "L Ctrl +
    /// K".
    /// </summary>
    public static string Format(KeyCode key, IEnumerable<KeyCode> modifiers) =>
        string.Join(" + ", modifiers.Select(KeyName).Concat(new[] { KeyName(key) }));
    private static string KeyName(KeyCode key) => key switch
    {
        KeyCode.None => "Not set",
        KeyCode.LeftControl => "L Ctrl", KeyCode.RightControl => "R Ctrl",
        KeyCode.LeftShift => "L Shift", KeyCode.RightShift => "R Shift",
        KeyCode.LeftAlt => "L Alt", KeyCode.RightAlt => "R Alt",
        KeyCode.LeftCommand => "L Cmd", KeyCode.RightCommand => "R Cmd",
        KeyCode.LeftWindows => "L Win", KeyCode.RightWindows => "R Win",
        KeyCode.Alpha0 => "0", KeyCode.Alpha1 => "1", KeyCode.Alpha2 => "2", KeyCode.Alpha3 => "3",
        KeyCode.Alpha4 => "4", KeyCode.Alpha5 => "5", KeyCode.Alpha6 => "6", KeyCode.Alpha7 => "7",
        KeyCode.Alpha8 => "8", KeyCode.Alpha9 => "9",
        _ => key.ToString(),
    };
}
