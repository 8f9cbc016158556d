/*
 * Unit tests for MenuKeyCapture, which picks a menu key with held modifiers; ModalInputGate, which
 * blocks game input while the menu is open and for a short tail after it closes; and
 * AtlasFont.Width. Capture returns true when it takes the press and false when it is closed or
 * refuses the key.
 */
using System;
using UnityEngine;
using Xunit;

namespace QuietBadges.Tests;

public class InputTests
{
    [Fact]
    public void CaptureTakesNothingWhileClosedAndEscapeCancels()
    {
        var capture = new MenuKeyCapture();
        Assert.False(capture.Capture(KeyCode.F9, Array.Empty<KeyCode>()));
        capture.Begin();
        // Escape is taken, but only to close the picker with no candidate.
        Assert.True(capture.Capture(KeyCode.Escape, Array.Empty<KeyCode>()));
        Assert.False(capture.IsOpen);
        Assert.False(capture.HasCandidate);
    }

    [Fact]
    public void CaptureRefusesModifiersAndMouseButtons()
    {
        var capture = new MenuKeyCapture();
        capture.Begin();
        // Modifiers and mouse buttons are refused and the picker stays open on its prompt.
        Assert.False(capture.Capture(KeyCode.LeftShift, Array.Empty<KeyCode>()));
        Assert.False(capture.Capture(KeyCode.AltGr, Array.Empty<KeyCode>()));
        Assert.False(capture.Capture(KeyCode.Mouse0, Array.Empty<KeyCode>()));
        Assert.True(capture.IsOpen);
        Assert.Equal("Press your new key...", capture.Label);
    }

    [Fact]
    public void HeldModifiersAreDeduplicatedAndSorted()
    {
        var capture = new MenuKeyCapture();
        capture.Begin();
        // A is not a modifier and is dropped, and the repeated LeftControl is kept once. Sorting
        // puts LeftShift before LeftControl, and the label lists the modifiers before the key.
        Assert.True(capture.Capture(KeyCode.F9, new[] { KeyCode.LeftControl, KeyCode.A, KeyCode.LeftShift, KeyCode.LeftControl }));
        Assert.Equal(new[] { KeyCode.LeftShift, KeyCode.LeftControl }, capture.Modifiers);
        Assert.Equal("L Shift + L Ctrl + F9", capture.Label);
    }

    [Fact]
    public void FormatNamesDigitsModifiersAndUnsetKeys()
    {
        // Alpha7 shows as "7", and the modifiers keep the order they were given in. KeyCode.None
        // formats as "Not set".
        Assert.Equal("R Alt + L Win + 7", MenuKeyCapture.Format(KeyCode.Alpha7, new[] { KeyCode.RightAlt, KeyCode.LeftWindows }));
        Assert.Equal("Not set", MenuKeyCapture.Format(KeyCode.None, Array.Empty<KeyCode>()));
    }

    [Fact]
    public void GateReleasesTwoFramesAfterTheLastHeldKey()
    {
        var gate = new ModalInputGate();
        gate.Open();
        Assert.False(gate.Tick(50, false));
        gate.Close(100);
        // Closed at frame 100. The key held at 102 restarts the count, so 103 still blocks and 104
        // releases. Tick returns true only on the releasing frame.
        Assert.False(gate.Tick(101, false));
        Assert.False(gate.Tick(102, true));
        Assert.False(gate.Tick(103, false));
        Assert.True(gate.Blocking);
        Assert.True(gate.Tick(104, false));
        Assert.False(gate.Blocking);
    }

    [Fact]
    public void OpeningWhileClosingKeepsBlocking()
    {
        var gate = new ModalInputGate();
        gate.Open();
        gate.Close(100);
        // Opening again during the closing tail cancels the pending release, even ten frames
        // later.
        gate.Open();
        Assert.False(gate.Tick(110, false));
        Assert.True(gate.Blocking);
    }

    [Fact]
    public void FontWidthUsesAdvancesAndAFallbackForMissingGlyphs()
    {
        // "AB" at size 32 is expected to measure half the sum of the two listed advances.
        Assert.Equal((43.7812f + 34.75f) / 2, AtlasFont.Width("AB", 32), 3);
        // A character with no glyph still gets a width, 18 at size 32.
        Assert.Equal(18f, AtlasFont.Width("\u4e00", 32), 3);
    }
}
