/*
 * Checks DisplayPatch.LockedForSash, GameBindings.IsLocalData and GameBindings.Catalog against
 * real scene objects. The constructor builds a GUIManager object that carries a BadgeManager,
 * clears the local character and gives the discovered bindings to DisplayPatch. Dispose puts
 * DisplayPatch's static policy, fault flag and failure reporter back, so one test's hiding state
 * cannot carry into the next. Player builds a character of a chosen type together with its data
 * component, and Badge builds badge data from the fields a test names.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace QuietBadges.Tests;

/// <summary>The rules under the running plugin, against the game stand-in's own scene objects.</summary>
public class BindingTests : IDisposable
{
    /// <summary>
    /// Its IsLocal getter always throws. The failure test expects that exception's message to
    /// appear in the report as "Hiding stopped: no owner".
    /// </summary>
    public class BrokenCharacter : Character
    {
        public new bool IsLocal => throw new InvalidOperationException("no owner");
    }

    /// <summary>
    /// xUnit creates a new instance for every test, so discovery runs again for each one.
    /// </summary>
    private readonly GameBindings _api = GameBindings.Discover();
    private readonly BadgeManager _badges;

    public BindingTests()
    {
        var manager = new GameObject("GUIManager");
        // The chained assignment stores one BadgeManager both in _badges and as the GUIManager's
        // mainBadgeManager, so filling _badges.badgeData edits the manager the GUIManager points
        // at.
        manager.AddComponent<GUIManager>().mainBadgeManager = _badges = manager.AddComponent<BadgeManager>();
        // Every test starts with no local character, which the owner-flag test depends on.
        Character.localCharacter = null;
        DisplayPatch.Api = _api;
    }

    public void Dispose()
    {
        // Off with an empty list hides nothing. Faulted is cleared because a fault would otherwise
        // keep hiding off for later tests.
        DisplayPatch.Policy = new BadgePolicy(VisibilityMode.Off, "");
        DisplayPatch.Faulted = false;
        DisplayPatch.ReportFailure = null;
    }

    /// <summary>
    /// Inside this method T is only known as Character, so the IsLocal assignment binds to
    /// Character.IsLocal and never reaches BrokenCharacter's throwing getter. The data is also
    /// stored on the character, so the character can be reached again from its data.
    /// </summary>
    private static CharacterData Player<T>(bool local) where T : Character
    {
        var player = new GameObject("player");
        var character = player.AddComponent<T>();
        character.IsLocal = local;
        return character.data = player.AddComponent<CharacterData>();
    }

    private static BadgeData Badge(AchievementType achievement, string name = "", bool locked = false, string displayName = "") =>
        new() { linkedAchievement = achievement, name = name, IsLocked = locked, displayName = displayName };

    [Fact]
    public void LockedForSashHidesOnlyEarnedBadgesOfTheLocalPlayer()
    {
        // Under All, the local player's earned badge is hidden and another player's is not. A
        // locked badge stays locked for anyone, and Off hides nothing.
        CharacterData local = Player<Character>(true), other = Player<Character>(false);
        // Registers the local player's character so LockedForSash can tell which sash belongs to
        // the local player.
        Character.localCharacter = local.GetComponent(typeof(Character)) as Character;
        BadgeData earned = Badge(AchievementType.Summit), locked = Badge(AchievementType.NightOwl, locked: true);
        DisplayPatch.Policy = new BadgePolicy(VisibilityMode.All, "");
        Assert.True(DisplayPatch.LockedForSash(earned, local));
        Assert.False(DisplayPatch.LockedForSash(earned, other));
        Assert.True(DisplayPatch.LockedForSash(locked, other));
        DisplayPatch.Policy = new BadgePolicy(VisibilityMode.Off, "");
        Assert.False(DisplayPatch.LockedForSash(earned, local));
    }

    [Fact]
    public void AFailureWhileHidingStopsHidingAndIsReported()
    {
        string reported = null;
        DisplayPatch.ReportFailure = message => reported = message;
        DisplayPatch.Policy = new BadgePolicy(VisibilityMode.All, "");
        CharacterData broken = Player<BrokenCharacter>(false);
        // The throwing owner check makes LockedForSash return false, leaving the badge shown. It
        // also sets Faulted and reports the exception message after "Hiding stopped: ".
        Assert.False(DisplayPatch.LockedForSash(Badge(AchievementType.Summit), broken));
        Assert.True(DisplayPatch.Faulted);
        Assert.Equal("Hiding stopped: no owner", reported);
        // Once Faulted is set, even a local player's earned badge under All is not hidden, until
        // Dispose clears the flag.
        Assert.False(DisplayPatch.LockedForSash(Badge(AchievementType.Summit), Player<Character>(true)));
    }

    [Fact]
    public void WithoutALocalCharacterTheDataOwnersFlagDecides()
    {
        Assert.True(_api.IsLocalData(Player<Character>(true)));
        Assert.False(_api.IsLocalData(Player<Character>(false)));
        // An object that is not character data counts as not local.
        Assert.False(_api.IsLocalData(new object()));
    }

    [Fact]
    public void CatalogListsEarnedFirstThenByLabelAndKeepsEachIdOnce()
    {
        BadgeData gone = Badge(AchievementType.Survivor);
        // The destroyed Survivor entry is missing from the expected list, so Catalog skips
        // destroyed badges.
        Object.Destroy(gone);
        _badges.badgeData = new[]
        {
            Badge(AchievementType.NONE, "alpha", locked: true),
            Badge(AchievementType.NightOwl),
            Badge(AchievementType.NONE, "zeta_badge", displayName: "Zeta"),
            Badge(AchievementType.NightOwl, displayName: "Repeated"),
            gone,
            Badge(AchievementType.FirstAscent, displayName: "First Ascent"),
        };
        // Earned entries come first, sorted by label ("First Ascent" < "Night Owl" < "Zeta"), then
        // the locked alpha. The second NightOwl ("Repeated") is dropped. A NONE achievement takes
        // its id from name, and an empty displayName leaves the label as the id ("alpha") or
        // "Night Owl" for NightOwl.
        Assert.Equal(new[] { ("FirstAscent", "First Ascent", true), ("NightOwl", "Night Owl", true), ("zeta_badge", "Zeta", true), ("alpha", "alpha", false) },
            _api.Catalog().Select(e => (e.Id, e.Label, e.Earned)));
    }
}
