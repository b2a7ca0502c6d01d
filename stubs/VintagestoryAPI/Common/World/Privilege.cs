// Stand-in for the game's API (Vintagestory.API.Server): privilege codes.
namespace Vintagestory.API.Server
{
    /// <summary>Codes of the game's own privileges.</summary>
    public static class Privilege
    {
        public const string controlserver = "controlserver";
        public const string chat = "chat";
    }
}
