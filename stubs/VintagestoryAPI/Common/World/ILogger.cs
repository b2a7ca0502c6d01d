// Stand-in for the game's API (Vintagestory.API.Common): the logger interface.
namespace Vintagestory.API.Common
{
    /// <summary>Log sink; the stand-in game implements it.</summary>
    public interface ILogger
    {
        void Notification(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
        void Debug(string format, params object[] args);
        void Audit(string format, params object[] args);
    }
}
