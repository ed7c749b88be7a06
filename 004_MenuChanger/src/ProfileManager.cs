namespace MenuChanger;

/// <summary>
/// The save slot the player picked on the title; a game started from the panel loads into it.
/// </summary>
public static class ProfileManager
{
    public static int PendingProfile { get; set; }
}
