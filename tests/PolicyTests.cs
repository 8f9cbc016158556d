/*
 * Fixes the rules of BadgePolicy, a mode plus a parsed set of hidden ids, and of BadgeDraft, the
 * editable copy the menu changes until Apply.
 */
using System.Linq;
using Xunit;

namespace QuietBadges.Tests;

public class PolicyTests
{
    [Fact]
    public void HiddenListIsSplitTrimmedAndMerged()
    {
        // Semicolons, commas and line breaks all separate ids. Blanks are trimmed, empty pieces
        // are dropped and repeats are merged. A null list gives an empty set.
        Assert.Equal(new[] { "a", "b", "c" }, new BadgePolicy(VisibilityMode.Selected, " a;b,,a\n c \r\n").HiddenIds.OrderBy(s => s));
        Assert.Empty(new BadgePolicy(VisibilityMode.Selected, null).HiddenIds);
    }

    [Fact]
    public void ShouldHideFollowsTheMode()
    {
        Assert.False(new BadgePolicy(VisibilityMode.Off, "a").ShouldHide("a"));
        var selected = new BadgePolicy(VisibilityMode.Selected, "a");
        Assert.True(selected.ShouldHide("a"));
        Assert.False(selected.ShouldHide("b"));
        Assert.True(new BadgePolicy(VisibilityMode.All, "").ShouldHide("b"));
    }

    [Fact]
    public void LockedBadgesStayLockedAndOnlyTheLocalSashHides()
    {
        var policy = new BadgePolicy(VisibilityMode.All, "");
        // The arguments are locked, id and local: a locked badge stays locked even under Off, and
        // under All only the local sash hides an earned one.
        Assert.True(new BadgePolicy(VisibilityMode.Off, "").LockedForDisplay(true, "a", false));
        Assert.False(policy.LockedForDisplay(false, "a", false));
        Assert.True(policy.LockedForDisplay(false, "a", true));
    }

    [Fact]
    public void WithSelectionKeepsOtherIdsAndTheMode()
    {
        var policy = new BadgePolicy(VisibilityMode.Off, "b,a");
        // WithSelection returns a sorted list with one id added or removed and leaves the policy
        // unchanged. From {b,a}, adding c gives "a,b,c" and removing a gives "b".
        Assert.Equal("a,b,c", policy.WithSelection("c", true));
        Assert.Equal("b", policy.WithSelection("a", false));
        Assert.Equal(VisibilityMode.Off, policy.Mode);
    }

    [Fact]
    public void ToggleTurnsEveryModeIntoAnExplicitSelection()
    {
        var fromAll = new BadgeDraft(new BadgePolicy(VisibilityMode.All, ""));
        // From All, toggling b selects every listed id except b, giving "a,c".
        fromAll.Toggle("b", new[] { "a", "b", "c" });
        Assert.Equal((VisibilityMode.Selected, "a,c"), (fromAll.Mode, fromAll.SelectionCsv));

        var fromOff = new BadgeDraft(new BadgePolicy(VisibilityMode.Off, "x"));
        // From Off, the stored "x" is ignored and the toggle starts a fresh selection of just b.
        fromOff.Toggle("b", new[] { "a", "b" });
        Assert.Equal((VisibilityMode.Selected, "b"), (fromOff.Mode, fromOff.SelectionCsv));

        fromOff.Toggle("a", new[] { "a", "b" });
        fromOff.Toggle("b", new[] { "a", "b" });
        Assert.Equal("a", fromOff.SelectionCsv);
    }

    [Fact]
    public void DraftIsDirtyOnlyWhileItDiffersFromTheAppliedPolicy()
    {
        var applied = new BadgePolicy(VisibilityMode.Selected, "a");
        var draft = new BadgeDraft(applied);
        Assert.False(draft.IsDirty(applied));
        draft.Toggle("a", new[] { "a" });
        Assert.True(draft.IsDirty(applied));
        // Toggling a back restores the applied selection, so the draft is no longer dirty.
        draft.Toggle("a", new[] { "a" });
        Assert.False(draft.IsDirty(applied));
        draft.Mode = VisibilityMode.All;
        Assert.True(draft.IsDirty(applied));
    }

    [Fact]
    public void ClearKeepsSelectedModeAndSnapshotCopiesTheDraft()
    {
        var draft = new BadgeDraft(new BadgePolicy(VisibilityMode.All, "a,b"));
        BadgePolicy snapshot = draft.Snapshot();
        Assert.Equal(VisibilityMode.All, snapshot.Mode);
        Assert.Equal(new[] { "a", "b" }, snapshot.HiddenIds.OrderBy(s => s));
        // Clear switches to Selected with an empty selection, so nothing is hidden. The snapshot
        // taken before Clear showed All with a and b.
        draft.Clear();
        Assert.Equal((VisibilityMode.Selected, 0), (draft.Mode, draft.SelectionCount));
        Assert.False(draft.Snapshot().ShouldHide("a"));
    }
}
