// Stand-in for the game: badges, the GUI manager with its window flags and pause, the cursor
// handler and the players' sashes. Methods that the plugin patches are kept from being inlined.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum AchievementType { NONE, FirstAscent, NightOwl, Summit, Cartographer, Survivor }

public class BadgeData : UnityEngine.Object
{
    public AchievementType linkedAchievement;
    public string displayName = "";
    public Sprite icon;

    /// <summary>Whether the player's account has yet to earn this badge.</summary>
    public bool IsLocked { get; set; }
}

public class BadgeManager : MonoBehaviour
{
    public BadgeData[] badgeData = Array.Empty<BadgeData>();
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public BadgeManager mainBadgeManager;
    public bool paused;

    public bool windowBlockingInput { get; set; }
    public bool windowShowingCursor { get; set; }

    private void Awake() => instance = this;

    private void Update()
    {
        UpdateWindowStatus();
        UpdatePaused();
    }

    /// <summary>Recomputes the flags from the game's own windows; the stand-in opens none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWindowStatus()
    {
        windowBlockingInput = false;
        windowShowingCursor = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePaused() => paused = windowBlockingInput;
}

public class CursorHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (GUIManager.instance.windowShowingCursor) return;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public CharacterData data;

    public bool IsLocal { get; set; }
}

public class CharacterData : MonoBehaviour
{
    public bool[] badgeStatus = Array.Empty<bool>();

    /// <summary>Builds the sash: one entry a badge, true where the badge shows as locked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBadgeStatus()
    {
        BadgeData[] badges = GUIManager.instance.mainBadgeManager.badgeData;
        badgeStatus = new bool[badges.Length];
        for (int i = 0; i < badges.Length; i++)
            badgeStatus[i] = badges[i].IsLocked;
    }
}
