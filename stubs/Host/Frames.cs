// Stand-in game (the host): what a render frame leaves running on worker threads (a texture drawn
// on a task) is waited for before the frame's main-thread tasks run, so `tick` gives the same
// result every time; and a record of the messages sent on network channels.
namespace Host;

public partial class Game
{
    /// <summary>Every channel message, as "CHANNEL TYPE server->PLAYER" or "CHANNEL TYPE PLAYER->server".</summary>
    public readonly List<string> Packets = new();

    static int BusyWorkers()
    {
        ThreadPool.GetMaxThreads(out int max, out _);
        ThreadPool.GetAvailableThreads(out int free, out _);
        return max - free;
    }

    /// <summary>Waits (at most 30 s) until the worker threads are back to what was busy before and nothing is queued.</summary>
    static void SettleWorkers(int busyBefore)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < until && (ThreadPool.PendingWorkItemCount > 0 || BusyWorkers() > busyBefore))
            Thread.Sleep(2);
    }
}
