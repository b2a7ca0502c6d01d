// Stand-in for the game's API (Vintagestory.API.Common): acting entities (agents, humanoids, players), their controls and damage.
using System;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumInteractMode
    {
        Attack,
        Interact
    }

    public enum EnumEntityAction
    {
        None = -1,
        Forward = 0,
        Backward = 1,
        Left = 2,
        Right = 3,
        Jump = 4,
        Sneak = 5,
        Sprint = 6,
        Glide = 7,
        FloorSit = 8,
        LeftMouseDown = 9,
        RightMouseDown = 10,
        Up = 11,
        Down = 12,
        CtrlKey = 13,
        ShiftKey = 14
    }

    public enum EnumHandInteract
    {
        None,
        BlockInteract,
        HeldItemInteract,
        HeldItemAttack
    }

    public delegate void OnEntityAction(EnumEntityAction action, bool on, ref EnumHandling handled);

    /// <summary>The keys an entity holds; changing one reports the action through OnAction first.</summary>
    public class EntityControls
    {
        readonly bool[] flags = new bool[15];
        public OnEntityAction OnAction;
        public EnumHandInteract HandUse;
        /// <summary>The walk direction the movement keys give (set by the game's physics).</summary>
        public Vec3d WalkVector = new Vec3d();
        public bool IsClimbing;
        public float UsingCount;
        public long UsingBeginMS;

        bool Get(EnumEntityAction a) => flags[(int)a];
        void Set(EnumEntityAction a, bool on)
        {
            if (flags[(int)a] == on) return;
            EnumHandling handled = EnumHandling.PassThrough;
            OnAction?.Invoke(a, on, ref handled);
            if (handled == EnumHandling.PreventDefault || handled == EnumHandling.PreventSubsequent) return;
            flags[(int)a] = on;
        }

        public bool Forward { get => Get(EnumEntityAction.Forward); set => Set(EnumEntityAction.Forward, value); }
        public bool Backward { get => Get(EnumEntityAction.Backward); set => Set(EnumEntityAction.Backward, value); }
        public bool Left { get => Get(EnumEntityAction.Left); set => Set(EnumEntityAction.Left, value); }
        public bool Right { get => Get(EnumEntityAction.Right); set => Set(EnumEntityAction.Right, value); }
        public bool Jump { get => Get(EnumEntityAction.Jump); set => Set(EnumEntityAction.Jump, value); }
        public bool Sneak { get => Get(EnumEntityAction.Sneak); set => Set(EnumEntityAction.Sneak, value); }
        public bool Sprint { get => Get(EnumEntityAction.Sprint); set => Set(EnumEntityAction.Sprint, value); }
        public bool FloorSitting { get => Get(EnumEntityAction.FloorSit); set => Set(EnumEntityAction.FloorSit, value); }
        public bool LeftMouseDown { get => Get(EnumEntityAction.LeftMouseDown); set => Set(EnumEntityAction.LeftMouseDown, value); }
        public bool RightMouseDown { get => Get(EnumEntityAction.RightMouseDown); set => Set(EnumEntityAction.RightMouseDown, value); }
        public bool CtrlKey { get => Get(EnumEntityAction.CtrlKey); set => Set(EnumEntityAction.CtrlKey, value); }
        public bool ShiftKey { get => Get(EnumEntityAction.ShiftKey); set => Set(EnumEntityAction.ShiftKey, value); }

        public bool TriesToMove => Forward || Backward || Left || Right;

        public void StopAllMovement()
        {
            Forward = Backward = Left = Right = Jump = Sneak = Sprint = false;
        }
    }

    /// <summary>An entity that acts: controls, hands, gear and mounting.</summary>
    public class EntityAgent : Entity
    {
        public EntityControls Controls = new EntityControls();
        public EntityControls ServerControls = new EntityControls();
        public IMountableSeat MountedOn;
        public float BodyYaw;
        public float BodyYawServer;

        public EntityAgent()
        {
            Controls.OnAction = OnControlAction;
            ServerControls.OnAction = OnControlAction;
        }

        /// <summary>While mounted, key actions go to the seat's controls first.</summary>
        protected virtual void OnControlAction(EnumEntityAction action, bool on, ref EnumHandling handled)
        {
            MountedOn?.Controls?.OnAction?.Invoke(action, on, ref handled);
        }

        public override bool IsCreature => true;

        public virtual ItemSlot RightHandItemSlot => null;
        public virtual ItemSlot LeftHandItemSlot => null;
        public virtual ItemSlot ActiveHandItemSlot => RightHandItemSlot;
        public virtual IInventory GearInventory => GetBehavior<Vintagestory.GameContent.EntityBehaviorContainer>()?.Inventory;

        /// <summary>Sits the entity on a seat: the seat must agree, an old seat is left first.</summary>
        public virtual bool TryMount(IMountableSeat onmount)
        {
            if (onmount == null || !onmount.CanMount(this)) return false;
            if (MountedOn != null && MountedOn != onmount && !TryUnmount()) return false;
            MountedOn = onmount;
            var tree = new TreeAttribute();
            onmount.MountableToTreeAttributes(tree);
            WatchedAttributes["mountedOn"] = tree;
            WatchedAttributes.MarkPathDirty("mountedOn");
            onmount.DidMount(this);
            if (MountedOn != onmount) return false;
            FollowSeat();
            var anim = onmount.SuggestedAnimation;
            if (anim != null) AnimManager?.StartAnimation(anim);
            return true;
        }

        /// <summary>Leaves the seat if it lets go.</summary>
        public virtual bool TryUnmount()
        {
            var seat = MountedOn;
            if (seat == null) return true;
            if (!seat.CanUnmount(this)) return false;
            MountedOn = null;
            WatchedAttributes.RemoveAttribute("mountedOn");
            WatchedAttributes.MarkPathDirty("mountedOn");
            var anim = seat.SuggestedAnimation;
            if (anim != null) AnimManager?.StopAnimation(anim.Code);
            seat.DidUnmount(this);
            return true;
        }

        void FollowSeat()
        {
            var sp = MountedOn?.SeatPosition;
            if (sp == null) return;
            Pos.SetPos(sp);
            ServerPos.SetPos(sp);
            if (MountedOn.AngleMode != EnumMountAngleMode.Unaffected)
            {
                Pos.Yaw = ServerPos.Yaw = sp.Yaw;
                BodyYaw = BodyYawServer = sp.Yaw;
            }
        }

        public override void OnGameTick(float dt)
        {
            if (MountedOn != null) FollowSeat();
            base.OnGameTick(dt);
        }

        /// <summary>The behaviours first; an attack then hits on the server with the held item's attack power.</summary>
        public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode)
        {
            base.OnInteract(byEntity, itemslot, hitPosition, mode);
            if (mode != EnumInteractMode.Attack || World?.Side != EnumAppSide.Server) return;
            float damage = itemslot?.Itemstack?.Collectible.GetAttackPower(itemslot.Itemstack) ?? 0.5f;
            ReceiveDamage(new DamageSource
            {
                Source = byEntity is EntityPlayer ? EnumDamageSource.Player : EnumDamageSource.Entity,
                SourceEntity = byEntity,
                Type = EnumDamageType.BluntAttack,
                HitPosition = hitPosition
            }, damage);
        }

        public override void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
        {
            if (MountedOn != null) TryUnmount();
            base.Die(reason, damageSourceForDeath);
        }
    }

    /// <summary>A humanoid agent (players, traders, ...).</summary>
    public class EntityHumanoid : EntityAgent
    {
    }

    /// <summary>The entity of a player; hands and gear come from the player's inventories.</summary>
    public class EntityPlayer : EntityHumanoid
    {
        public string PlayerUID;
        /// <summary>Camera position on the client (the eye by default).</summary>
        public Vec3d CameraPos = new Vec3d();
        public AngleConstraint BodyYawLimits;
        public AngleConstraint HeadYawLimits;

        public IPlayer Player => PlayerUID == null ? null : World?.PlayerByUid(PlayerUID);

        public override bool StoreWithChunk => false;

        /// <summary>
        /// Only the right hand is overridden, so LeftHandItemSlot stays null as inherited from
        /// EntityAgent; the game's EntityPlayer gives the player's offhand hotbar slot there.
        /// </summary>
        public override ItemSlot RightHandItemSlot => Player?.InventoryManager?.ActiveHotbarSlot;
        public override IInventory GearInventory => Player?.InventoryManager?.GetOwnInventory(GlobalConstants.characterInvClassName);

        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (World?.Side == EnumAppSide.Client)
                CameraPos.Set(Pos.X + LocalEyePos.X, Pos.Y + LocalEyePos.Y, Pos.Z + LocalEyePos.Z);
        }

        public override string GetName() => Player?.PlayerName ?? base.GetName();
    }

    public enum EnumDamageSource
    {
        Block, Player, Fall, Drown, Revive, Void, Suicide, Internal, Entity, Explosion, Machine, Unknown, Weather, Bleed
    }

    public enum EnumDamageType
    {
        Gravity, Fire, BluntAttack, SlashingAttack, PiercingAttack, Suffocation, Heal, Poison, Hunger, Crushing, Frost, Electricity, Heat, Injury
    }

    /// <summary>Where a hit came from.</summary>
    public class DamageSource
    {
        public EnumDamageSource Source;
        public EnumDamageType Type;
        public Vec3d HitPosition;
        public Entity SourceEntity;
        public Entity CauseEntity;
        public Block SourceBlock;
        public Vec3d SourcePos;
        public int DamageTier;
        public float KnockbackStrength = 1f;

        /// <summary>The entity behind the hit: the cause (e.g. the archer) before the source (the arrow).</summary>
        public Entity GetCauseEntity() => CauseEntity ?? SourceEntity;
    }

    /// <summary>An item stack lying in the world.</summary>
    public class EntityItem : Entity
    {
        /// <summary>
        /// Nothing in this stub reads this or ever despawns an item by age. The game's EntityItem
        /// uses its spawn time to despawn the item after a set lifetime. Here an item goes away
        /// only when its stack is missing or empty, or when it dies.
        /// </summary>
        public long itemSpawnedMilliseconds;

        public ItemStack Itemstack
        {
            get => WatchedAttributes.GetItemstack("itemstack");
            set { WatchedAttributes.SetItemstack("itemstack", value); WatchedAttributes.MarkPathDirty("itemstack"); }
        }

        public override bool ShouldDespawn => Itemstack == null || Itemstack.StackSize <= 0 || !Alive;

        public override string GetName() => Itemstack?.GetName() ?? base.GetName();
    }
}
