// Stand-in for the game's API (Vintagestory.API.Common): the game calendar.
namespace Vintagestory.API.Common
{
    /// <summary>In-game time; the stand-in game implements it (24 h days, moves on only when told).</summary>
    public interface IGameCalendar
    {
        /// <summary>Hours since the world began.</summary>
        double TotalHours { get; }
        /// <summary>Days since the world began (fractional).</summary>
        double TotalDays { get; }
        /// <summary>Hour of the current day, 0..HoursPerDay.</summary>
        float HourOfDay { get; }
        float HoursPerDay { get; }
        /// <summary>Game minutes per real second (60 in the game's default).</summary>
        float SpeedOfTime { get; }
        /// <summary>Extra multiplier on the speed of time (1 by default).</summary>
        float CalendarSpeedMul { get; set; }
        /// <summary>Moves time forward by that many hours.</summary>
        void Add(float hours);
        /// <summary>The date as text, e.g. "1. May, Year 0, 08:00".</summary>
        string PrettyDate();
    }
}
