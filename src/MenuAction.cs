namespace QuietBadges
{
    /// <summary>
    /// What PassportMenu.Draw asks its owner to do after drawing.
    /// </summary>
    internal enum MenuAction
    {
        None,
        Close,
        Refresh,
        Apply,
        ApplyAndClose,
        SaveKey
    }
}
