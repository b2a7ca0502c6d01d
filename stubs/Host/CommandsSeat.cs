// Stand-in game (the host): seats and beds, and decors shown by info. Mounting and dismounting are printed; `key sneak` presses
// and releases the sneak key on the player's controls (which pass it on to a ridden seat's controls);
// a player who was mounted when the world was saved is mounted again by the registered mountable
// when he joins the reloaded world. `info` also lists the decors on the block's faces.
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Host;

public partial class Game
{
    readonly Dictionary<string, string> mountSeen = new();
    /// <summary>The mountedOn tree of each player in the loaded save, by player name (taken at his join).</summary>
    public readonly Dictionary<string, TreeAttribute> KeptMounts = new();

    /// <summary>Prints every change of a player's mount on the server.</summary>
    void WatchMounts()
    {
        if (Server == null) return;
        foreach (var (name, sp) in Server.Players)
        {
            var seat = sp.EntityP?.MountedOn;
            var now = seat == null ? null : seat.SeatId ?? seat.GetType().Name;
            var was = mountSeen.GetValueOrDefault(name);
            if (now == was) continue;
            if (now != null) Print($"mounted {name} on {now}"); else Print($"unmounted {name} at {Num(sp.EntityP.ServerPos.X)} {Num(sp.EntityP.ServerPos.Y)} {Num(sp.EntityP.ServerPos.Z)}");
            mountSeen[name] = now;
        }
    }

    /// <summary>The sneak key: down then up, on the client's and the server's controls of the player.</summary>
    void Sneak()
    {
        var ce = CS.Me.EntityP;
        foreach (var on in new[] { true, false })
        {
            if (ce != null) ce.Controls.Sneak = on;
            SP.EntityP.ServerControls.Sneak = on;
            SP.EntityP.Controls.Sneak = on;
        }
        Print("key sneak: pressed");
    }

    /// <summary>The decors on the faces of the block (client world), one line each.</summary>
    void PrintDecors(Vintagestory.API.MathTools.BlockPos pos)
    {
        foreach (var f in Vintagestory.API.MathTools.BlockFacing.ALLFACES)
            if (CS.HWorld.GetDecor(pos, f.Index) is Block d) Print($"decor {f.Code} {d.Code}");
    }

    /// <summary>For the save: what each online player rides, by name.</summary>
    public TreeAttribute MountTrees()
    {
        var trees = new TreeAttribute();
        foreach (var (name, sp) in Server.Players)
            if (sp.EntityP?.WatchedAttributes.GetTreeAttribute("mountedOn") is TreeAttribute t) trees[name] = t;
        return trees;
    }

    /// <summary>At join: mounts the player again (server and his client) on what he rode at the save.</summary>
    void Remount(ServerPlayer sp, ClientSide client)
    {
        if (!KeptMounts.Remove(sp.PlayerName, out var tree)) return;
        var cls = tree.GetString("className");
        if (cls == null) return;
        if (Server.Mountables.TryGetValue(cls, out var get) && get(Server.HWorld, tree) is IMountableSeat s) sp.EntityP.TryMount(s);
        var ce = client.Me?.EntityP;
        if (ce != null && client.Mountables.TryGetValue(cls, out var cget) && cget(client.HWorld, tree) is IMountableSeat cs) ce.TryMount(cs);
    }
}
