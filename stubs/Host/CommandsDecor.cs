// Stand-in game (the host): the aiming part of `use` for the decor containers. A player who
// right-clicks a point of a block looks at it: shelves, store places and drawers are picked by the
// view ray from the eye, so the player turns to the hit point (and first steps up in front of the
// clicked face when the point is out of reach).
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Host;

public partial class Game
{
    /// <summary>Turns the acting player (server and client entity) to look at the block-local hit point.</summary>
    void LookAt(BlockPos pos, BlockFacing face, Vec3d hit)
    {
        var h = hit ?? new Vec3d(0.5 + face.Normali.X * 0.5, 0.5 + face.Normali.Y * 0.5, 0.5 + face.Normali.Z * 0.5);
        double tx = pos.X + h.X, ty = pos.Y + h.Y, tz = pos.Z + h.Z;
        var se = SP.EntityP;
        var ce = CS.HWorld.GetEntityById(se.EntityId) as EntityPlayer;
        double eyeY = se.LocalEyePos.Y;
        var p = se.ServerPos;
        double Dist(double x, double y, double z) => Math.Sqrt((tx - x) * (tx - x) + (ty - y - eyeY) * (ty - y - eyeY) + (tz - z) * (tz - z));
        if (Dist(p.X, p.Y, p.Z) > SP.WorldData.PickingRange)
        {
            // stand 2 blocks out from the clicked side face (the south side for the top or bottom)
            var n = face.IsHorizontal ? face.Normali : new Vec3i(0, 0, 1);
            double x = pos.X + 0.5 + n.X * 2, z = pos.Z + 0.5 + n.Z * 2;
            foreach (var e in new Entity[] { se, ce })
                if (e != null) { e.ServerPos.SetPos(x, pos.Y, z); e.Pos.SetPos(x, pos.Y, z); }
        }
        double dx = tx - p.X, dy = ty - p.Y - eyeY, dz = tz - p.Z;
        float yaw = (float)Math.Atan2(dx, dz), pitch = (float)Math.Atan2(dy, Math.Sqrt(dx * dx + dz * dz));
        foreach (var e in new Entity[] { se, ce })
            if (e != null) foreach (var ep in new[] { e.ServerPos, e.Pos }) { ep.Yaw = yaw; ep.Pitch = pitch; }
    }
}
