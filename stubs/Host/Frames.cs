// Stand-in game (the host): the tasks a render frame starts on worker threads (a texture drawn on a
// task) are waited for before the frame's main-thread tasks run, so `tick` gives the same result
// every time; and a record of the messages sent on network channels.
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;

namespace Host;

public partial class Game
{
    /// <summary>Every channel message, as "CHANNEL TYPE server->PLAYER" or "CHANNEL TYPE PLAYER->server".</summary>
    public readonly List<string> Packets = new();

    static readonly TaskWatch Tasks = new();

    /// <summary>From now on, tasks scheduled on this thread are watched until they end.</summary>
    static void WatchWorkers() => Tasks.Begin();

    /// <summary>Waits (at most 30 s) until every task watched since WatchWorkers has ended.</summary>
    static void SettleWorkers()
    {
        Tasks.Stop();
        var until = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < until && !Tasks.Done) Thread.Sleep(2);
    }

    /// <summary>Listens to the runtime's task events: which tasks the watching thread scheduled, which ended.</summary>
    sealed class TaskWatch : EventListener
    {
        readonly ConcurrentDictionary<int, byte> open = new();
        int thread = -1;

        public bool Done => open.IsEmpty;
        public void Begin() => thread = Environment.CurrentManagedThreadId;
        public void Stop() => thread = -1;

        protected override void OnEventSourceCreated(EventSource source)
        {
            // TaskTransfer | Tasks (scheduled), TaskStops (completed)
            if (source.Name == "System.Threading.Tasks.TplEventSource") EnableEvents(source, EventLevel.Informational, (EventKeywords)(0x1 | 0x2 | 0x40));
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            int at = e.PayloadNames?.IndexOf("TaskID") ?? -1;
            if (at < 0 || e.Payload[at] is not int id) return;
            if (e.EventName == "TaskScheduled" && thread == Environment.CurrentManagedThreadId) open[id] = 0;
            else if (e.EventName == "TaskCompleted") open.TryRemove(id, out _);
        }
    }
}
