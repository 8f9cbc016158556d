/*
 * Drives the whole plugin through Program.Run using the commands a user types, such as badge,
 * start, press, click, type, wheel, drag, frames, sash, state, config, spawn and quit, and checks
 * the printed console lines. Each test gets its own temporary folder for the config file, which
 * Dispose deletes. Settings writes that file before start to stand for earlier saved choices.
 * Parallel runs are disabled for the assembly because Run swaps the process-wide Console.Out and
 * the plugin keeps static state.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuietBadges.Tests;

/// <summary>
/// Each job of the plugin, driven through the host example with the commands a user types. The
/// menu is 1000x720 at 12,12 on the host's default screen, so page points are screen points less 12.
/// </summary>
public class HostTests : IDisposable
{
    /// <summary>
    /// Four badges: FirstAscent has a display name, Summit is locked, and lucky_charm is an id that
    /// is not an achievement name.
    /// </summary>
    private const string Badges = "badge FirstAscent earned First Ascent\nbadge NightOwl earned\nbadge Summit locked\nbadge lucky_charm earned\n";
    /// <summary>
    /// The state line printed while game input is free, with the cursor locked and hidden.
    /// </summary>
    private const string Released = "cursor=Locked visible=False blocking=False showingCursor=False paused=False module=True";
    /// <summary>
    /// The state line printed while the menu holds input, with the cursor free and visible.
    /// </summary>
    private const string Blocked = "cursor=None visible=True blocking=True showingCursor=True paused=False module=False";
    private readonly string _folder = Directory.CreateTempSubdirectory("quietbadges").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Console.Out is restored in finally, so a throwing run cannot leave later output going to
    /// this writer.
    /// </summary>
    private string Run(string script)
    {
        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try { Program.Run(_folder, new StringReader(script)); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    private void Settings(string mode, string hidden, string key = "F8") =>
        File.WriteAllText(Path.Combine(_folder, "solvelia.quietbadges.cfg"), $"[Badges]\nMode = {mode}\nHiddenIds = {hidden}\n\n[Menu]\nMenuKey = {key}\n");

    /// <summary>
    /// Splits on '\n' only and keeps the lines that start with the given prefix.
    /// </summary>
    private static string[] Lines(string output, string start) => output.Split('\n').Where(l => l.StartsWith(start)).ToArray();

    [Fact]
    public void StartBindsTheSettingsAndOpensTheMenu()
    {
        // With no config file, start writes the defaults: Mode Off, an empty HiddenIds and F8.
        string output = Run(Badges + "start\nconfig\npress F8\nstate\n");
        Assert.Contains("Mode = Off", output);
        Assert.Contains("HiddenIds = \n", output);
        Assert.Contains("MenuKey = F8", output);
        Assert.DoesNotContain("[Error", output);
        Assert.Equal(Blocked, Lines(output, "cursor=").Single());
    }

    /// <summary>
    /// Used as a Harmony prefix on Discover. It throws before the real method runs, which imitates
    /// a game whose types do not match.
    /// </summary>
    private static bool Refuse() => throw new NotSupportedException("Character type missing");

    [Fact]
    public void StartWithADifferentGameApiLogsAndLeavesTheSashAlone()
    {
        var harmony = new Harmony("tests.discover");
        harmony.Patch(AccessTools.Method(typeof(GameBindings), nameof(GameBindings.Discover)), prefix: new HarmonyMethod(typeof(HostTests), nameof(Refuse)));
        try
        {
            Settings("All", "");
            // Even after All is chosen and applied, the sash stays as the game built it and only
            // locked Summit shows locked.
            string output = Run(Badges + "start\npress F8\nclick 830 154\nclick 854 681\nsash\n");
            Assert.Contains("[Error: Quiet Badges] Hiding is off: Character type missing", output);
            Assert.Equal("LocalPlayer: FirstAscent=shown NightOwl=shown Summit=locked lucky_charm=shown", Lines(output, "LocalPlayer").Single());
        }
        finally { harmony.UnpatchAll(harmony.Id); }
    }

    [Fact]
    public void SashHidesSelectedEarnedBadgesOnTheLocalSashOnly()
    {
        Settings("Selected", "NightOwl,Summit");
        string output = Run(Badges + "start\nsash\n");
        // Selected hides only listed earned badges on the local sash. Summit was locked already,
        // and the other player's sash is untouched.
        Assert.Contains("LocalPlayer: FirstAscent=shown NightOwl=locked Summit=locked lucky_charm=shown", output);
        Assert.Contains("OtherPlayer: FirstAscent=shown NightOwl=shown Summit=locked lucky_charm=shown", output);
    }

    [Fact]
    public void MenuKeyBlocksGameInputUntilTwoFramesAfterClosing()
    {
        // After the second F8 one frame still blocks and the next releases, so input returns on
        // the second frame after closing.
        string output = Run("start\nstate\npress F8\nframes 1\nstate\npress F8\nframes 1\nstate\nframes 1\nstate\n");
        Assert.Equal(new[] { Released, Blocked, Blocked, Released }, Lines(output, "cursor="));
    }

    [Fact]
    public void MenuKeyIsIgnoredWhileTheSearchBoxHasFocus()
    {
        // While the search box has focus, F8 is text and does not close the menu. After clicking
        // outside the box at 573 228, F8 closes it.
        string output = Run(Badges + "start\npress F8\nclick 150 228\npress F8\nframes 2\nstate\ntype x\nclick 573 228\npress F8\nframes 2\nstate\n");
        Assert.Equal(new[] { Blocked, Released }, Lines(output, "cursor="));
    }

    [Fact]
    public void ModeButtonsSetTheMode()
    {
        Settings("All", "NightOwl");
        // Starting from All with NightOwl listed: 512 154 picks Selected (NightOwl hidden), 194
        // 154 picks Off (nothing hidden) and 830 154 picks All (every earned badge hidden). 854
        // 681 applies each choice.
        string output = Run(Badges + "start\npress F8\nclick 512 154\nclick 854 681\nsash\nclick 194 154\nclick 854 681\nsash\nclick 830 154\nclick 854 681\nsash\n");
        Assert.Equal(new[]
        {
            "LocalPlayer: FirstAscent=shown NightOwl=locked Summit=locked lucky_charm=shown",
            "LocalPlayer: FirstAscent=shown NightOwl=shown Summit=locked lucky_charm=shown",
            "LocalPlayer: FirstAscent=locked NightOwl=locked Summit=locked lucky_charm=locked",
        }, Lines(output, "LocalPlayer"));
    }

    [Fact]
    public void SearchOnTheIdNarrowsTheListToTheMatch()
    {
        // The search matches the id regardless of case, so "LUCKY_" leaves lucky_charm as the
        // first tile at 260 338.
        string output = Run(Badges + "start\npress F8\nclick 150 228\ntype LUCKY_\nclick 260 338\nclick 854 681\nsash\n");
        Assert.Contains("LocalPlayer: FirstAscent=shown NightOwl=shown Summit=locked lucky_charm=locked", output);
    }

    [Fact]
    public void EarnedOnlyOffListsLockedBadgesLast()
    {
        // Turning the earned-only filter off at 716 228 puts locked Summit after the earned
        // badges, at 730 426.
        string output = Run(Badges + "start\npress F8\nclick 716 228\nclick 730 426\nclick 854 681\nconfig\n");
        Assert.Contains("HiddenIds = Summit\n", output);
    }

    [Fact]
    public void TheListScrollsByWheelAndByScrollbar()
    {
        string badges = string.Concat(Enumerable.Range(0, 10).Select(i => $"badge b{i} earned\n"));
        // After three wheel notches the tile at 260 424 is b4. After the scrollbar is dragged
        // down, the tile at 260 550 is b8, as the sash line shows.
        string output = Run(badges + "start\npress F8\nwheel 500 400 3\nclick 260 424\ndrag 975 300 975 590\nclick 260 550\nclick 854 681\nsash\n");
        Assert.Contains("LocalPlayer: b0=shown b1=shown b2=shown b3=shown b4=locked b5=shown b6=shown b7=shown b8=locked b9=shown", output);
    }

    [Fact]
    public void TilesToggleFromHideAllAndClearAndRevertWork()
    {
        Settings("All", "");
        // Toggling FirstAscent from All selects every other id. Clear (165 681) then empties the
        // selection. Toggling NightOwl and reverting (380 681) restores the applied empty
        // selection, so Mode ends as Selected with nothing hidden.
        string output = Run(Badges + "start\npress F8\nclick 260 338\nclick 854 681\nsash\nclick 165 681\nclick 854 681\nsash\nclick 730 338\nclick 380 681\nclick 854 681\nsash\nconfig\n");
        Assert.Equal(new[]
        {
            "LocalPlayer: FirstAscent=shown NightOwl=locked Summit=locked lucky_charm=locked",
            "LocalPlayer: FirstAscent=shown NightOwl=shown Summit=locked lucky_charm=shown",
            "LocalPlayer: FirstAscent=shown NightOwl=shown Summit=locked lucky_charm=shown",
        }, Lines(output, "LocalPlayer"));
        Assert.Contains("Mode = Selected\n", output);
        Assert.Contains("HiddenIds = \n", output);
    }

    [Fact]
    public void ApplyStoresTheSettingsAndRebuildsTheLocalSashAtOnce()
    {
        string output = Run(Badges + "start\npress F8\nclick 830 154\nclick 854 681\nsash\nconfig\n");
        // Apply rebuilds the local sash at once with every earned badge locked, while the other
        // player's sash is left as it was.
        Assert.Contains("LocalPlayer: FirstAscent=locked NightOwl=locked Summit=locked lucky_charm=locked", output);
        Assert.Contains("OtherPlayer: FirstAscent=shown NightOwl=shown Summit=locked lucky_charm=shown", output);
        Assert.Contains("Mode = All\n", output);
    }

    [Fact]
    public void RefreshReadsTheCatalogOnceTheGameIsReady()
    {
        // Before any badges exist, refresh and a tile click change nothing. Adding badges does not
        // add tiles until refresh (915 228) runs again, after which clicking the first tile hides
        // FirstAscent.
        string output = Run("start\npress F8\nclick 915 228\nclick 260 338\nclick 854 681\n" + Badges +
            "click 260 338\nclick 854 681\nspawn\nsash\nclick 915 228\nclick 260 338\nclick 854 681\nsash\n");
        Assert.Equal(new[]
        {
            "LocalPlayer: FirstAscent=shown NightOwl=shown Summit=locked lucky_charm=shown",
            "LocalPlayer: FirstAscent=locked NightOwl=shown Summit=locked lucky_charm=shown",
        }, Lines(output, "LocalPlayer"));
    }

    [Fact]
    public void ClosingWithUnsavedChangesAsksFirst()
    {
        // Closing with an unapplied change keeps input blocked until a choice is made. 324 420
        // returns to the menu, and picking Off again matches the applied policy so F8 closes. 496
        // 420 closes and discards the change (all shown), and 684 420 closes and applies it (all
        // locked).
        string output = Run(Badges + "start\npress F8\nclick 830 154\npress F8\nframes 2\nstate\n" +
            "click 324 420\nclick 194 154\npress F8\nframes 2\nstate\n" +
            "press F8\nclick 830 154\npress F8\nclick 496 420\nframes 2\nstate\nsash\n" +
            "press F8\nclick 830 154\npress F8\nclick 684 420\nframes 2\nstate\nsash\n");
        Assert.Equal(new[] { Blocked, Released, Released, Released }, Lines(output, "cursor="));
        Assert.Equal(new[]
        {
            "LocalPlayer: FirstAscent=shown NightOwl=shown Summit=locked lucky_charm=shown",
            "LocalPlayer: FirstAscent=locked NightOwl=locked Summit=locked lucky_charm=locked",
        }, Lines(output, "LocalPlayer"));
    }

    [Fact]
    public void ANewMenuKeyWorksAtOnceAndAfterARestart()
    {
        // 793 80 opens the key picker and 694 484 stores the captured key at once. After that,
        // Ctrl+F9 closes the menu and F8 no longer opens it.
        string output = Run("start\npress F8\nclick 793 80\npress F9 LeftControl\nclick 694 484\nconfig\npress F9 LeftControl\nframes 2\nstate\npress F8\nstate\n");
        Assert.Contains("MenuKey = F9 + LeftControl\n", output);
        Assert.Equal(new[] { Released, Released }, Lines(output, "cursor="));
        // A fresh start reads the stored key back, so Ctrl+F9 opens the menu.
        Assert.Equal(Blocked, Lines(Run("start\npress F9 LeftControl\nstate\n"), "cursor=").Single());
    }

    [Fact]
    public void KeyPickerEscapeCancelsAndResetRestoresF8()
    {
        Settings("Off", "", "F9 + LeftControl");
        // Escape in the picker keeps Ctrl+F9. Reset (307 484) followed by 694 484 stores F8, which
        // then closes the menu.
        string output = Run("start\npress F9 LeftControl\nclick 793 80\npress Escape\npress F9 LeftControl\nframes 2\nstate\n" +
            "press F9 LeftControl\nclick 793 80\nclick 307 484\nclick 694 484\nconfig\npress F8\nframes 2\nstate\n");
        Assert.Equal(new[] { Released, Released }, Lines(output, "cursor="));
        Assert.Contains("MenuKey = F8\n", output);
    }

    [Fact]
    public void SettingsAreReadBackAtTheNextStart()
    {
        // Toggling NightOwl from the default Off selects only NightOwl. The next start reads that
        // selection back.
        Run(Badges + "start\npress F8\nclick 730 338\nclick 854 681\n");
        Assert.Contains("LocalPlayer: FirstAscent=shown NightOwl=locked Summit=locked lucky_charm=shown", Run(Badges + "start\nsash\n"));
    }

    [Fact]
    public void UnloadReleasesInputAndRemovesThePatches()
    {
        // Quitting while the menu is open must still hand the cursor back locked and hidden and
        // remove both Harmony ids.
        Run(Badges + "start\npress F8\nquit\n");
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        Assert.False(Harmony.HasAnyPatches("solvelia.quietbadges"));
        Assert.False(Harmony.HasAnyPatches("solvelia.quietbadges.menu-input"));
    }
}
