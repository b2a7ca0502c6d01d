// Stand-in game (the host): the player's movement keys, for the client-side ladder help, and the block's own mesh.
// `walk DX DZ [SECONDS] [shift]` holds the walk keys toward (DX, DZ) (`walk 0 0 shift`: sneak only) on the
// acting player's client for SECONDS (default 0.1) of game time, then prints that entity's motion. The
// motion starts from rest and moves no one (physics is not rebuilt); before the ticks the player's state is
// read from the world as the game's physics would: on the ground (a collision box top under the feet),
// climbing (a climbable block where the body is), feet in liquid and swimming (a liquid at the feet / at
// mid-body). `key fly` toggles free movement of a creative player. `mesh` of a JSON-drawn block without a
// block entity also prints the block's own mesh as the chunk tesselator makes it (OnJsonTesselation).
using System.Globalization;
using Vintagestory.API.Client.Tesselation;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Host;

public partial class Game
{
    void Walk(List<string> rest, bool shift)
    {
        double dx = F(rest[0]), dz = F(rest[1]), len = Math.Sqrt(dx * dx + dz * dz);
        double secs = rest.Count > 2 ? F(rest[2]) : 0.1;
        var ep = CS.Me.EntityP ?? throw new Exception("no player entity");
        var c = ep.Controls;
        c.WalkVector.Set(len > 0 ? dx / len : 0, 0, len > 0 ? dz / len : 0);
        c.Sneak = c.ShiftKey = shift;
        Settle(ep);
        ep.Pos.Motion.Set(0, 0, 0);
        try { RunTime(secs); }
        finally { c.WalkVector.Set(0, 0, 0); c.Sneak = c.ShiftKey = false; }
        var m = ep.Pos.Motion;
        string N3(double d) => Math.Round(d, 3).ToString(CultureInfo.InvariantCulture);
        Print($"motion {N3(m.X)} {N3(m.Y)} {N3(m.Z)}{(ep.OnGround ? " onground" : "")}{(c.IsClimbing ? " climbing" : "")}{(ep.FeetInLiquid ? " inliquid" : "")}");
    }

    /// <summary>On the ground, climbing, in liquid: from the blocks around the player's collision box.</summary>
    void Settle(Vintagestory.API.Common.EntityPlayer ep)
    {
        var ba = CS.HWorld;
        var p = ep.Pos;
        var box = ep.CollisionBox;
        double x1 = p.X + box.X1, x2 = p.X + box.X2, z1 = p.Z + box.Z1, z2 = p.Z + box.Z2;
        bool ground = false, climb = false;
        int gy = (int)Math.Floor(p.Y - 0.01);
        for (int x = (int)Math.Floor(x1); x <= (int)Math.Floor(x2 - 1e-6); x++)
            for (int z = (int)Math.Floor(z1); z <= (int)Math.Floor(z2 - 1e-6); z++)
            {
                var at = new BlockPos(x, gy, z);
                foreach (var cb in ba.GetBlock(at).GetCollisionBoxes(ba, at) ?? Array.Empty<Cuboidf>())
                    if (x + cb.X1 < x2 && x + cb.X2 > x1 && z + cb.Z1 < z2 && z + cb.Z2 > z1 && Math.Abs(gy + cb.Y2 - p.Y) < 0.01) ground = true;
                for (int y = (int)Math.Floor(p.Y); y <= (int)Math.Floor(p.Y + box.Y2 - 1e-6); y++)
                {
                    var bp = new BlockPos(x, y, z);
                    if (ba.GetBlock(bp).IsClimbable(bp)) climb = true;
                }
            }
        ep.OnGround = ground;
        ep.Controls.IsClimbing = climb;
        ep.FeetInLiquid = ba.GetBlock(new BlockPos((int)Math.Floor(p.X), (int)Math.Floor(p.Y), (int)Math.Floor(p.Z))).IsLiquid();
        ep.Swimming = ba.GetBlock(new BlockPos((int)Math.Floor(p.X), (int)Math.Floor(p.Y + box.Y2 / 2), (int)Math.Floor(p.Z))).IsLiquid();
    }

    /// <summary>The fly key: free movement on and off for a creative player (client and server).</summary>
    void Fly()
    {
        if (SP.WorldData.CurrentGameMode != EnumGameMode.Creative) { Print("key fly: not handled"); return; }
        CS.Me.FreeMove = SP.FreeMove = !SP.FreeMove;
        Print($"key fly: free move {(SP.FreeMove ? "on" : "off")}");
    }

    /// <summary>For `mesh`: a JSON-drawn block without a block entity, tesselated with its neighbours as the chunk tesselator does.</summary>
    void PrintBlockMesh(BlockPos pos)
    {
        var b = CS.HWorld.GetBlock(pos);
        if (b.Id == 0 || b.DrawType != EnumDrawType.JSON || CS.HWorld.GetBlockEntity(pos) != null) return;
        CS.TesselateBlock(b, out var mesh);
        // the extended chunk array: the block at the centre, its six neighbours around it
        const int n = TileSideEnum.ExtChunkSize;
        var ext = new Block[n * n * n];
        int mid = (n / 2 * n + n / 2) * n + n / 2;
        ext[mid] = b;
        foreach (var f in BlockFacing.ALLFACES) ext[mid + TileSideEnum.MoveIndex[f.Index]] = CS.HWorld.GetBlock(pos.AddCopy(f));
        int[] light = null;
        b.OnJsonTesselation(ref mesh, ref light, pos.Copy(), ext, mid);
        if (mesh == null || mesh.VerticesCount == 0) { Print("block mesh: empty"); return; }
        float[] lo = { float.MaxValue, float.MaxValue, float.MaxValue }, hi = { float.MinValue, float.MinValue, float.MinValue };
        for (int i = 0; i < mesh.VerticesCount * 3; i++) { lo[i % 3] = Math.Min(lo[i % 3], mesh.xyz[i]); hi[i % 3] = Math.Max(hi[i % 3], mesh.xyz[i]); }
        Print($"block mesh: vertices {mesh.VerticesCount} from {Num(lo[0])} {Num(lo[1])} {Num(lo[2])} to {Num(hi[0])} {Num(hi[1])} {Num(hi[2])}");
    }
}
