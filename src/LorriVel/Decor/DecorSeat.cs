// lorrivel - the chair you CAN sit on: a real mountable seat.
using System;
using System.Reflection;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace LorriVel.Decor;

// one IMountableSeat per slot; sit = mount the slot, sneak = stand up
public class DecorSeat : IMountableSeat
{
    /// <summary>
    /// When true, DidUnmount moves the rider beside the seat, or onto it if that spot is blocked.
    /// </summary>
    public bool DoTeleportOnUnmount { get; set; } = true;

    private readonly BEDecorSeat be;
    private readonly int idx;
    /// <summary>
    /// Each seat owns its own controls; the constructor wires OnAction so that a sneak press
    /// reaches OnControls.
    /// </summary>
    private readonly EntityControls controls = new EntityControls();
    private readonly EntityPos pos = new EntityPos();
    public EntityAgent MountedBy;
    /// <summary>
    /// Mirrors MountedBy's EntityId for PassengerEntityIdForInit; IsFree and DidUnmount always
    /// clear it together with MountedBy.
    /// </summary>
    internal long mountedById;
    public DecorSeat(BEDecorSeat be, int idx) { this.be = be; this.idx = idx; controls.OnAction = OnControls; }

    // sneak = stand up
    void OnControls(EnumEntityAction action, bool on, ref EnumHandling handled)
    {
        // Only the press of sneak (on == true) acts; PassThrough leaves the action free for other
        // handlers.
        if (action == EnumEntityAction.Sneak && on) { MountedBy?.TryUnmount(); controls.StopAllMovement(); handled = EnumHandling.PassThrough; }
    }

    public SeatConfig Config { get => null; set { } }
    /// <summary>
    /// The setter ignores its value: the id always comes from idx, so seat 2 is "lorraviaseat-2".
    /// </summary>
    public string SeatId { get => "lorraviaseat-" + idx; set { } }
    public long PassengerEntityIdForInit { get => mountedById; set => mountedById = value; }
    /// <summary>
    /// The seat has no entity of its own, because it lives in a block entity.
    /// </summary>
    public Entity Entity => null;
    public Entity Passenger => MountedBy;
    public IMountable MountSupplier => be;
    public bool CanControl => false;
    public EnumMountAngleMode AngleMode => EnumMountAngleMode.FixateYaw;  // locked to the chair's facing

    /// <summary>
    /// Built once and shared by every seat; it is used when the rider has neither sit animation.
    /// </summary>
    static readonly AnimationMetaData sitMeta = new AnimationMetaData() { Code = "sitidle", Animation = "sitidle", Weight = 10, BlendMode = EnumAnimationBlendMode.Average }.Init();
    public AnimationMetaData SuggestedAnimation => (MountedBy?.Properties?.Client?.AnimationsByMetaCode is { } m)
        && ((m.TryGetValue("sitidle", out var b) && b != null) || (m.TryGetValue("sitboatidle", out b) && b != null)) ? b : sitMeta;   // the rider's own sit idle, else the boat sit idle, else our fallback
    public bool SkipIdleAnimation => true;
    public float FpHandPitchFollow => 1f;

    /// <summary>
    /// Eye height comes from the block entity, with no horizontal offset.
    /// </summary>
    public Vec3f LocalEyePos => new Vec3f(0, be.seatEye, 0);

    // EntityRenderer's private smoothedBodyYaw, looked up once by reflection (null on mismatch)
    static FieldInfo smoothedYawField;
    /// <summary>
    /// Set before the search, so a failed lookup is never repeated and later calls go straight to
    /// BodyYaw.
    /// </summary>
    static bool smoothedYawLooked;
    // the yaw the body renders at; falls back to BodyYaw
    static float RenderedYaw(EntityAgent e)
    {
        var r = e.Properties?.Client?.Renderer;
        if (r == null) return e.BodyYaw;
        // The search walks from the renderer's type up through its base types with DeclaredOnly,
        // because a private field declared on a base class isn't returned when asking the derived
        // type.
        if (!smoothedYawLooked) { smoothedYawLooked = true; for (var t = r.GetType(); t != null && smoothedYawField == null; t = t.BaseType) smoothedYawField = t.GetField("smoothedBodyYaw", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); }
        // The field comes from the first renderer seen; IsInstanceOfType keeps a renderer of an
        // unrelated type from being read through it, and any read failure falls back to BodyYaw.
        if (smoothedYawField != null && smoothedYawField.DeclaringType.IsInstanceOfType(r)) { try { return (float)smoothedYawField.GetValue(r); } catch { } }
        return e.BodyYaw;
    }
    /// <summary>
    /// The getter hands back this same instance every frame, so a caller must not keep it across
    /// frames.
    /// </summary>
    readonly Matrixf renderTf = new Matrixf();   // reused per frame (no alloc churn)
    public Matrixf RenderTransform
    {
        get
        {
            var e = MountedBy; if (e == null) return null;     // no rider = no transform
            // Seat yaw in radians. With o = 0 the out vector is (0, 0, seatBack), a shift straight
            // along +Z.
            float o = be.seatYaw[idx];
            float outX = be.seatBack * GameMath.Sin(o), outZ = be.seatBack * GameMath.Cos(o);   // out vector along the seat facing
            // The rotation is seat yaw minus rendered body yaw, so a body already rendering at the
            // seat yaw gets no extra turn.
            return renderTf.Identity().Translate(outX, 0, outZ).RotateY(o - RenderedYaw(e));   // counter the rendered body yaw so the shape keeps the seat facing
        }
    }

    // players only: body pinned to the seat facing, head limited around it while seated; released on stand
    void LockYaw(EntityAgent e, bool on)
    {
        // Only players get yaw limits; other riders keep free rotation.
        if (e is not EntityPlayer p) return;
        if (on)
        {
            float y = be.seatYaw[idx];
            // A zero range pins the body exactly to the seat yaw.
            p.BodyYawLimits = new AngleConstraint(y, 0f);
            // The head may turn only within the given range on either side of the seat yaw.
            p.HeadYawLimits = new AngleConstraint(y, 1.4922565f);
            p.BodyYaw = y;          // immediate, no glide into the pin
        }
        else { p.BodyYawLimits = null; p.HeadYawLimits = null; }
    }

    public EntityControls Controls => controls;

    public EntityPos SeatPosition
    {
        get
        {
            // seatPts and seatYaw are indexed by idx, so both arrays need an entry for every seat.
            var seatOffset = be.seatPts[idx];
            // seatDy raises the sitting height only, on top of the per-seat Y offset.
            pos.SetPos(be.Pos.X + seatOffset.X, be.Pos.Y + seatOffset.Y + be.seatDy, be.Pos.Z + seatOffset.Z);
            // The dimension is copied so a seat in another dimension places the rider there too.
            pos.Dimension = be.Pos.dimension;
            pos.Yaw = be.seatYaw[idx];
            return pos;
        }
    }

    /// <summary>
    /// Stores the class name, block position (with InternalY) and seat index, which are enough to
    /// locate this seat again.
    /// </summary>
    public void MountableToTreeAttributes(TreeAttribute tree)
    {
        tree.SetString("className", "lorraviaseat");
        tree.SetInt("posx", be.Pos.X);
        tree.SetInt("posy", be.Pos.InternalY);
        tree.SetInt("posz", be.Pos.Z);
        tree.SetInt("seat", idx);
    }

    // a rider that is dead, despawned, no longer mounted or (server) not the world's entity any more
    bool Stale
    {
        get
        {
            var r = MountedBy; if (r == null) return false;
            // Any exception while probing the rider counts as stale, which frees the seat.
            try
            {
                if (!r.Alive || r.State == EnumEntityState.Despawned || r.MountedOn == null) return true;
                var api = be.Api;
                // Only the server checks that the world still holds this same entity object; on
                // the client this line is always false.
                return api != null && api.Side == EnumAppSide.Server && api.World.GetEntityById(r.EntityId) != (Entity)r;
            }
            catch { return true; }
        }
    }

    // a stale rider frees the seat; a live one always locks it
    public bool IsFree
    {
        get
        {
            if (MountedBy == null) return true;
            if (!Stale) return false;
            // Reading IsFree clears a stale rider, so the check itself releases the seat.
            MountedBy = null;
            mountedById = 0;
            return true;
        }
    }
    /// <summary>
    /// The current rider may always mount again; anyone else needs IsFree, which may first evict a
    /// stale rider.
    /// </summary>
    public bool CanMount(EntityAgent entityAgent) => MountedBy == entityAgent || IsFree;
    public bool CanUnmount(EntityAgent entityAgent) => true;
    public void DidMount(EntityAgent entityAgent)
    {
        // A different live rider holds the seat, so the newcomer is unmounted straight away.
        if (MountedBy != entityAgent && !IsFree) { entityAgent.TryUnmount(); return; }   // seat taken by someone else
        LockYaw(entityAgent, true);   // head + body pinned to the chair facing
        // The yaw lock above is applied again even on a repeat mount, but ownership and the notice
        // are not.
        if (MountedBy == entityAgent) return;   // re-announce only
        MountedBy = entityAgent;
        mountedById = entityAgent.EntityId;
        be.MarkDirty(false);   // the seated flag must reach the client
        // tell the local rider which key stands up
        if ((be.Api as ICoreClientAPI)?.World?.Player?.Entity == entityAgent)
            LHNotice.Show((ICoreClientAPI)be.Api, "lorravia-seat", Lang.Get("lorravia:seat-stand-hint", BlockDecorSeat.SneakKey((ICoreClientAPI)be.Api)));   // the CONFIGURED stand-up key, never baked
    }
    public void DidUnmount(EntityAgent entityAgent)
    {
        // Limits are released before the ownership check, so even a rider who doesn't own the seat
        // is freed to turn.
        LockYaw(entityAgent, false);   // release the turn
        // the seat already belongs to a different rider: leave it alone
        if (MountedBy != null && MountedBy != entityAgent) return;
        MountedBy = null;
        mountedById = 0;
        // No teleport when the seat block is broken, the flag is off or there is no Api; MarkDirty
        // below still runs.
        if (!be.broken && DoTeleportOnUnmount && be.Api != null)
        {
            // stand up beside the seat; if that spot collides, on top of the seat
            var seatOffset = be.seatPts[idx];
            float seatOffsetYaw = be.seatYaw[idx];
            // Unit vector along the seat facing. With yaw 0 it is (0, 0, 1), so the stand spot is
            // 0.8 blocks toward +Z from the seat point, at floor height.
            Vec3f dir = new Vec3f(GameMath.Sin(seatOffsetYaw), 0f, GameMath.Cos(seatOffsetYaw));
            double standX = be.Pos.X + seatOffset.X + dir.X * 0.8;
            double standZ = be.Pos.Z + seatOffset.Z + dir.Z * 0.8;
            // Y is the block's base plus 0.001, whatever height the seat has.
            var newPos = new Vec3d(standX, be.Pos.InternalY + 0.001, standZ);
            // Fallback on the seat point itself, with Y rounded up to a whole block: a seat offset
            // Y of 0.5 gives Ceiling(0.51) = 1, one block above the base.
            var standPos = new Vec3d(be.Pos.X + seatOffset.X, be.Pos.InternalY + Math.Ceiling(seatOffset.Y + 0.01), be.Pos.Z + seatOffset.Z);
            // The test uses the rider's own selection box at the side spot; only a collision there
            // sends the rider to the fallback.
            if (!be.Api.World.CollisionTester.IsColliding(be.Api.World.BlockAccessor, entityAgent.SelectionBox, newPos, false)) entityAgent.TeleportTo(newPos);
            else entityAgent.TeleportTo(standPos);
        }
        // Runs whether or not a teleport happened, so the client always learns the seat is free.
        be.MarkDirty(false);
    }
}
