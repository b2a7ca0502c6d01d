// Stand-in game (the host): what fires and their heat need — holding a firestarter until it lights,
// the server's entity ticks (body temperature asks for near heat), one game per process (a new start
// shuts the previous server down), and the near-heat, light, cached-mesh and renderer lines that
// `inv` and `mesh` print.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Host;

public partial class Game
{
    /// <summary>
    /// A firestarter is held down as in the game: a step each frame with growing seconds until it
    /// stops asking (at most 10 s), then the stop. Other items keep the one-step use.
    /// </summary>
    bool HoldIgniter(ItemSlot slot, EntityAgent byEntity, BlockSelection sel)
    {
        if (slot.Itemstack?.Collectible is not ItemFirestarter fs) return false;
        float t = 0.1f;
        while (t < 10f && fs.OnHeldInteractStep(t, slot, byEntity, sel, null)) t += 0.1f;
        fs.OnHeldInteractStop(t, slot, byEntity, sel, null);
        return true;
    }

    static Game live;

    /// <summary>
    /// One game runs per process, as in the game: a new start first shuts the previous server's mod
    /// systems down (their Dispose undoes process-wide Harmony patches, e.g. the far heat's).
    /// </summary>
    void EndPrevious()
    {
        if (live != null && live != this) live.Server?.Dispose();
        live = this;
    }

    /// <summary>The server ticks its entities (and their behaviours) every step of time.</summary>
    void TickEntities(float dt)
    {
        foreach (var e in Server.HWorld.Entities.Values.ToList())
            if (e.Alive) e.OnGameTick(dt);
    }

    /// <summary>The acting player's last near-heat value (body temperature) when there is any, for `inv`.</summary>
    void PrintNearHeat()
    {
        var bt = SP.EntityP?.GetBehavior<EntityBehaviorBodyTemperature>();
        if (bt != null && bt.nearHeatSourceStrength != 0) Print($"nearheat {Num(bt.nearHeatSourceStrength)}");
    }

    /// <summary>
    /// For `mesh`: the block's light on the client when it gives any, and for each mesh added that
    /// is a cached object, the cache key it was made under (e.g. a fire shape per burn state).
    /// </summary>
    void PrintMeshExtras(BlockPos pos, List<MeshData> added)
    {
        var light = CS.HWorld.GetBlock(pos).GetLightHsv(CS.HWorld, pos);
        if (light != null && light.Any(v => v != 0)) Print($"light {string.Join(" ", light)}");
        foreach (var m in added)
            foreach (var (k, v) in CS.ObjectCache)
                if (ReferenceEquals(v, m)) Print($"  cached {k}");
        // the fire pit contents renderers of the block (registered ones, and what a wrapper wraps)
        var be = CS.HWorld.GetBlockEntity(pos);
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        if (be != null)
            foreach (var (r, stage) in CS.Events.Renderers.ToList())
            {
                var fields = r.GetType().GetFields(flags).Select(f => f.GetValue(r)).ToList();
                if (!fields.Any(v => v == be || (v is BlockPos bp && bp.Equals(be.Pos)))) continue;
                if (r is not FirepitContentsRenderer && !fields.Any(v => v is FirepitContentsRenderer)) continue;
                Print($"renderer {r.GetType().Name} {stage}");
                foreach (var inner in fields.OfType<FirepitContentsRenderer>()) Print($"  wraps FirepitContentsRenderer, frames drawn {inner.FramesRendered}");
            }
    }
}
