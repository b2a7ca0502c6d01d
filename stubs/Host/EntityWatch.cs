// Stand-in game (the host): passes the server entities' changed watched attributes on to the
// clients' copies of those entities, as the game syncs them.
using Vintagestory.API.Datastructures;

namespace Host;

public static class EntityWatch
{
    /// <summary>Copies every server entity's watched tree that has dirty paths to each client; true if any.</summary>
    public static bool Sync(Game game)
    {
        bool any = false;
        foreach (var e in game.Server.HWorld.Entities.Values.ToList())
        {
            var w = e.WatchedAttributes;
            if (w.DirtyPaths.Count == 0 && !w.AllDirty) continue;
            w.DirtyPaths.Clear(); w.AllDirty = false;
            var bytes = w.ToBytes();
            foreach (var c in game.Clients.Values)
                if (c.HWorld.GetEntityById(e.EntityId) is { } ce) { ce.WatchedAttributes.FromBytes(bytes); ce.WatchedAttributes.DirtyPaths.Clear(); }
            any = true;
        }
        return any;
    }
}
