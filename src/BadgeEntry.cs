/*
 * Holds one badge row: its id, label, earned flag, icon and icon UV rectangle.
 */
using UnityEngine;

namespace QuietBadges;

internal sealed class BadgeEntry
{
    public bool Earned;
    public Texture? Icon;
    public string Id = "";
    public string Label = "";
    public Rect IconUv = new Rect(0f, 0f, 1f, 1f);
}
