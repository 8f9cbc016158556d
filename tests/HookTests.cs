/*
 * Checks where BadgeBuildHook.Resolve places its patch. The nested classes are small builders that
 * read Badge.IsLocked into a status field, and each test passes Resolve the entry method Build,
 * the IsLocked getter and the status field. A read in Build itself is patched there with no owner
 * field. A read inside an iterator that Build starts is patched in that iterator's MoveNext. A
 * builder with no read, or with two iterators that both read, is refused with
 * NotSupportedException.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace QuietBadges.Tests;

public class HookTests
{
    public class Badge { public bool IsLocked { get; set; } }

    public class Direct
    {
        public bool[] status;
        public Badge[] badges = { new() };
        public void Build()
        {
            status = new bool[badges.Length];
            for (int i = 0; i < badges.Length; i++) status[i] = badges[i].IsLocked;
        }
    }

    public class Coroutine
    {
        public bool[] status;
        public Badge badge = new();
        /// <summary>
        /// Calling MoveNext once starts the iterator. C# runs an iterator's body inside a MoveNext
        /// method on a nested type, so that is where the hook has to land.
        /// </summary>
        public void Build() => Run().MoveNext();
        private IEnumerator Run()
        {
            yield return null;
            status = new[] { badge.IsLocked };
        }
    }

    public class TwoCoroutines
    {
        public bool[] status;
        public Badge badge = new();
        /// <summary>
        /// Both iterators read IsLocked and write status, which gives Resolve two candidates.
        /// </summary>
        public void Build() { First().MoveNext(); Second().MoveNext(); }
        private IEnumerator First() { yield return null; status = new[] { badge.IsLocked }; }
        private IEnumerator Second() { yield return null; status = new[] { !badge.IsLocked }; }
    }

    public class NoLoop
    {
        public bool[] status;
        public void Build() => status = Array.Empty<bool>();
    }

    private static BadgeBuildHook Resolve(Type shape) =>
        BadgeBuildHook.Resolve(shape.GetMethod("Build"), AccessTools.PropertyGetter(typeof(Badge), "IsLocked"), shape.GetField("status"));

    [Fact]
    public void TheLoopInTheEntryMethodIsPatchedThere()
    {
        BadgeBuildHook hook = Resolve(typeof(Direct));
        Assert.Equal(typeof(Direct).GetMethod("Build"), hook.Method);
        // A read in the entry method needs no way back to an outer instance.
        Assert.Null(hook.OwnerField);
    }

    [Fact]
    public void TheLoopInAStartedIteratorIsPatchedInItsMoveNext()
    {
        BadgeBuildHook hook = Resolve(typeof(Coroutine));
        Assert.Equal("MoveNext", hook.Method.Name);
        // The owner field on the iterator type holds the Coroutine that started it.
        Assert.Equal(typeof(Coroutine), hook.OwnerField.FieldType);
    }

    [Theory]
    [InlineData(typeof(NoLoop))]
    [InlineData(typeof(TwoCoroutines))]
    public void NoLoopOrSeveralCandidatesAreRefused(Type shape) =>
        Assert.Throws<NotSupportedException>(() => Resolve(shape));
}
