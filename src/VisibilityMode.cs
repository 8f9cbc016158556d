namespace QuietBadges
{
    /// <summary>
    /// The menu's three modes: Off shows every earned badge, Selected hides the chosen ones, All
    /// hides every earned badge.
    /// </summary>
    public enum VisibilityMode
    {
        Off,
        Selected,
        All
    }
}
