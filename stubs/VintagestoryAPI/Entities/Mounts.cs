// Stand-in for the game's API (Vintagestory.API.Common): mountable things (chairs, beds) and their seats.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumMountAngleMode
    {
        Unaffected,
        PushYaw,
        Push,
        FixateYaw,
        Fixate
    }

    /// <summary>An angle with an allowed range on either side.</summary>
    public class AngleConstraint
    {
        public float CenterRad;
        public float RangeRad;

        public AngleConstraint(float centerRad, float rangeRad)
        {
            CenterRad = centerRad;
            RangeRad = rangeRad;
        }
    }

    /// <summary>Seat set-up as read from JSON.</summary>
    public class SeatConfig
    {
        public string SeatId;
        public Vec3f MountOffset;
        public float? MountRotation;
        public string APName;
        public string SelectionBox;
        public float BodyYawLimit;
        public bool Controllable;
        public AnimationMetaData Animation;
        public TreeAttribute Attributes;
    }

    /// <summary>Something with seats.</summary>
    public interface IMountable
    {
        IMountableSeat[] Seats { get; }
        EntityPos Position { get; }
        Entity Controller { get; }
        Entity OnEntity { get; }
        EntityControls ControllingControls { get; }
        bool AnyMounted();
    }

    /// <summary>One place an entity can sit on.</summary>
    public interface IMountableSeat
    {
        Entity Entity { get; }
        Entity Passenger { get; }
        IMountable MountSupplier { get; }
        EntityControls Controls { get; }
        EntityPos SeatPosition { get; }
        Vec3f LocalEyePos { get; }
        Matrixf RenderTransform { get; }
        string SeatId { get; set; }
        SeatConfig Config { get; set; }
        long PassengerEntityIdForInit { get; set; }
        bool DoTeleportOnUnmount { get; set; }
        bool CanControl { get; }
        EnumMountAngleMode AngleMode { get; }
        AnimationMetaData SuggestedAnimation { get; }
        bool SkipIdleAnimation { get; }
        float FpHandPitchFollow { get; }

        bool CanMount(EntityAgent entityAgent);
        bool CanUnmount(EntityAgent entityAgent);
        void DidMount(EntityAgent entityAgent);
        void DidUnmount(EntityAgent entityAgent);
        void MountableToTreeAttributes(TreeAttribute tree);
    }
}
