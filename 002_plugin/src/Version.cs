/*
 * Holds the mod's fixed identity values as compile-time constants: identifier, display name,
 * author and version.
 */
namespace MoreGamemodes

{
    internal static class ModInfo
    {
        public const string Guid = "jalnodor.mindnight.moregamemodes";
        public const string Name = "More Gamemodes";
        public const string Author = "Jalnodor";
        public const string Version = "0.2.2";
    }
}
