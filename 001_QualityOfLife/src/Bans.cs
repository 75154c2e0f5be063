namespace QualityOfLife
{
    // Features a custom lobby host can ban. Each value is a bit index of the BannedFeatures
    // config entry and of the coded rules message (two bytes): never renumber, stay below 16.
    public enum Ban
    {
        PlayerNumbers = 0,
        HammerIcon = 1,
        NodePips = 2,
        GameTimer = 3,
        GameMode = 4,
        DetailedVotes = 5,
        ChatTimestamps = 6,
        ChatTextSize = 7,
        ChatResize = 8,
        NotesAndTags = 9,
        ChatFilter = 10,
    }

    // Mods a host can ban: bit indexes of BannedMods (one byte). "2 = banned" in the config text is bit 1.
    public enum ModBan
    {
        OtherMods = 1,
    }
}
