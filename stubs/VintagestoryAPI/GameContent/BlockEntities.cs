// Stand-in for the game's base content (Vintagestory.GameContent): the bed, chiselled blocks, ground storage, the animation util and the world map manager.
using System;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>A bed: one seat, lying along the bed's facing at height y2.</summary>
    public class BlockEntityBed : BlockEntity, IMountableSeat, IMountable
    {
        private BlockFacing facing = BlockFacing.NORTH;
        private float y2 = 0.5625f;
        private long mountedByEntityId;
        private string mountedByPlayerUid;
        readonly EntityPos mountPos = new EntityPos();
        readonly EntityControls controls = new EntityControls();

        public EntityAgent MountedBy;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            BlockFacing f = BlockFacing.FromCode(Block?.Variant?["side"]);
            if (f != null) facing = f;
            if (mountedByEntityId != 0 && api.World.GetEntityById(mountedByEntityId) is EntityAgent ea && MountedBy == null) ea.TryMount(this);
        }

        public IMountableSeat[] Seats => new IMountableSeat[] { this };
        public EntityPos Position => SeatPosition;
        public Entity Controller => null;
        public Entity OnEntity => null;
        public EntityControls ControllingControls => null;
        public bool AnyMounted() => MountedBy != null;

        public Entity Entity => null;
        public Entity Passenger => MountedBy;
        public IMountable MountSupplier => this;
        public EntityControls Controls => controls;
        public Vec3f LocalEyePos => new Vec3f(0, 0.3f, 0);
        public Matrixf RenderTransform => null;
        public string SeatId { get => "bed"; set { } }
        public SeatConfig Config { get => null; set { } }
        public long PassengerEntityIdForInit { get => mountedByEntityId; set => mountedByEntityId = value; }
        public bool DoTeleportOnUnmount { get; set; } = true;
        public bool CanControl => false;
        public EnumMountAngleMode AngleMode => EnumMountAngleMode.FixateYaw;
        public AnimationMetaData SuggestedAnimation => new AnimationMetaData { Code = "sleep", Animation = "lie" }.Init();
        public bool SkipIdleAnimation => true;
        public float FpHandPitchFollow => 1f;

        /// <summary>The sleeper lies over the block at height y2, head toward the bed's facing.</summary>
        public EntityPos SeatPosition
        {
            get
            {
                mountPos.SetPos(Pos.X + 0.5, Pos.Y + y2, Pos.Z + 0.5);
                mountPos.Dimension = Pos.dimension;
                mountPos.Yaw = facing.HorizontalAngleIndex * GameMath.PIHALF;
                return mountPos;
            }
        }

        public bool CanMount(EntityAgent entityAgent) => MountedBy == null || MountedBy == entityAgent;
        public bool CanUnmount(EntityAgent entityAgent) => true;

        public void DidMount(EntityAgent entityAgent)
        {
            MountedBy = entityAgent;
            mountedByEntityId = entityAgent.EntityId;
            mountedByPlayerUid = (entityAgent as EntityPlayer)?.PlayerUID;
            MarkDirty(false);
        }

        public void DidUnmount(EntityAgent entityAgent)
        {
            if (MountedBy != entityAgent) return;
            MountedBy = null;
            mountedByEntityId = 0;
            mountedByPlayerUid = null;
            if (DoTeleportOnUnmount && Api != null)
                entityAgent.TeleportTo(new Vec3d(Pos.X + 0.5 + facing.Normali.X, Pos.Y + 0.001, Pos.Z + 0.5 + facing.Normali.Z));
            MarkDirty(false);
        }

        public void MountableToTreeAttributes(TreeAttribute tree)
        {
            tree.SetString("className", "bed");
            tree.SetInt("posx", Pos.X);
            tree.SetInt("posy", Pos.InternalY);
            tree.SetInt("posz", Pos.Z);
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            MountedBy?.TryUnmount();
            base.OnBlockBroken(byPlayer);
        }

        public override void OnBlockRemoved()
        {
            MountedBy?.TryUnmount();
            base.OnBlockRemoved();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetLong("mountedByEntityId", mountedByEntityId);
            if (mountedByPlayerUid != null) tree.SetString("mountedByPlayerUid", mountedByPlayerUid);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            mountedByEntityId = tree.GetLong("mountedByEntityId");
            mountedByPlayerUid = tree.GetString("mountedByPlayerUid");
        }
    }

    /// <summary>A chiselled block: voxel cuboids (packed in uints) of the materials in BlockIds.</summary>
    public class BlockEntityMicroBlock : BlockEntity
    {
        public List<uint> VoxelCuboids = new List<uint>();
        public int[] BlockIds = new int[0];

        /// <summary>Packs a cuboid (0..16 each axis, end exclusive) and material index: 4 bits per corner value, 8 bits material.</summary>
        public static uint ToUint(int minx, int miny, int minz, int maxx, int maxy, int maxz, int material)
        {
            return (uint)(minx | (miny << 4) | (minz << 8) | ((maxx - 1) << 12) | ((maxy - 1) << 16) | ((maxz - 1) << 20) | (material << 24));
        }

        public static void FromUint(uint val, out int minx, out int miny, out int minz, out int maxx, out int maxy, out int maxz, out int material)
        {
            minx = (int)(val & 15);
            miny = (int)((val >> 4) & 15);
            minz = (int)((val >> 8) & 15);
            maxx = (int)((val >> 12) & 15) + 1;
            maxy = (int)((val >> 16) & 15) + 1;
            maxz = (int)((val >> 20) & 15) + 1;
            material = (int)(val >> 24);
        }

        /// <summary>
        /// The materials and cuboids are written together as one length-prefixed binary blob under
        /// "microblock". The game's micro block instead keeps them as separate int arrays, so data
        /// saved by one is not read by the other.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            w.Write(BlockIds.Length);
            foreach (int id in BlockIds) w.Write(id);
            w.Write(VoxelCuboids.Count);
            foreach (uint c in VoxelCuboids) w.Write(c);
            w.Flush();
            tree.SetBytes("microblock", ms.ToArray());
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            byte[] data = tree.GetBytes("microblock");
            if (data == null) return;
            using var r = new BinaryReader(new MemoryStream(data));
            BlockIds = new int[r.ReadInt32()];
            for (int i = 0; i < BlockIds.Length; i++) BlockIds[i] = r.ReadInt32();
            int n = r.ReadInt32();
            VoxelCuboids = new List<uint>(n);
            for (int i = 0; i < n; i++) VoxelCuboids.Add(r.ReadUInt32());
        }
    }

    /// <summary>Items placed on the ground.</summary>
    public class BlockEntityGroundStorage : BlockEntityContainer
    {
        readonly InventoryGeneric inventory = new InventoryGeneric(4, null, null, null);
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "groundstorage";
    }

    /// <summary>Animates a block entity's shape (the stand-in records the running animations).</summary>
    public class BlockEntityAnimationUtil
    {
        readonly ICoreAPI api;
        readonly BlockEntity be;
        public IAnimator animator;
        public BEAnimatableRenderer renderer;
        public Dictionary<string, AnimationMetaData> activeAnimationsByAnimCode = new Dictionary<string, AnimationMetaData>(StringComparer.OrdinalIgnoreCase);

        public BlockEntityAnimationUtil(ICoreAPI api, BlockEntity be)
        {
            this.api = api;
            this.be = be;
        }

        /// <summary>Sets up the animator for the shape's animations and, on the client, its renderer.</summary>
        public virtual void InitializeAnimator(string cacheDictKey, Shape shape, ITexPositionSource texSource, Vec3f rotationDeg)
        {
            if (shape == null) throw new ArgumentNullException(nameof(shape));
            animator = new ClientAnimator(shape.Animations, () => activeAnimationsByAnimCode.Count);
            if (api is ICoreClientAPI capi)
            {
                renderer = new BEAnimatableRenderer(capi, be.Pos, rotationDeg, this);
                capi.Event.RegisterRenderer(renderer, EnumRenderStage.Opaque, "beanimatable");
            }
        }

        public virtual bool StartAnimation(AnimationMetaData meta)
        {
            if (meta?.Code == null || activeAnimationsByAnimCode.ContainsKey(meta.Code)) return false;
            activeAnimationsByAnimCode[meta.Code] = meta;
            return true;
        }

        public virtual void StopAnimation(string code)
        {
            if (code != null) activeAnimationsByAnimCode.Remove(code);
        }

        public virtual void Dispose()
        {
            if (renderer != null)
            {
                (api as ICoreClientAPI)?.Event.UnregisterRenderer(renderer, EnumRenderStage.Opaque);
                renderer.Dispose();
                renderer = null;
            }
        }
    }

    /// <summary>Draws an animated block entity (the stand-in counts frames with running animations).</summary>
    public class BEAnimatableRenderer : IRenderer
    {
        readonly ICoreClientAPI capi;
        readonly BlockPos pos;
        readonly BlockEntityAnimationUtil util;
        public Vec3f rotationDeg;
        public int FramesRendered;

        public BEAnimatableRenderer(ICoreClientAPI capi, BlockPos pos, Vec3f rotationDeg, BlockEntityAnimationUtil util)
        {
            this.capi = capi;
            this.pos = pos;
            this.rotationDeg = rotationDeg;
            this.util = util;
        }

        public double RenderOrder => 1;
        public int RenderRange => 99;

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (util.activeAnimationsByAnimCode.Count > 0) FramesRendered++;
        }

        /// <summary>
        /// This stub frees nothing when disposed, while the game's renderer releases its mesh here.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>The "Animatable" block entity behaviour: owns the block entity's animation util.</summary>
    public class BEBehaviorAnimatable : BlockEntityBehavior
    {
        public BlockEntityAnimationUtil animUtil;

        public BEBehaviorAnimatable(BlockEntity blockentity) : base(blockentity) { }

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);
            animUtil = new BlockEntityAnimationUtil(api, Blockentity);
        }

        public override void OnBlockRemoved()
        {
            animUtil?.Dispose();
            base.OnBlockRemoved();
        }

        public override void OnBlockUnloaded()
        {
            animUtil?.Dispose();
            base.OnBlockUnloaded();
        }
    }

    /// <summary>The world map (client side toggles the map dialog).</summary>
    public class WorldMapManager : ModSystem
    {
        ICoreClientAPI capi;
        /// <summary>The map dialog type now shown, null when closed.</summary>
        public EnumDialogType? OpenedAs;

        /// <summary>
        /// This stub only keeps the client API. The game's manager also sets up its map layers and
        /// the map hotkeys on the client, so here the map opens only through ToggleMap.
        /// </summary>
        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
        }

        /// <summary>Opens the map as that dialog type, or closes it when it is open as that type.</summary>
        public void ToggleMap(EnumDialogType asType)
        {
            // a map closed with Esc counts as closed
            if (worldMapDlg != null && !worldMapDlg.IsOpened()) OpenedAs = null;
            OpenedAs = OpenedAs == asType ? null : asType;
            capi?.Logger.Notification("World map {0}", OpenedAs == null ? "closed" : "opened as " + asType);
            if (capi == null) return;
            // the map dialog: closed, then opened again as the asked type
            worldMapDlg?.TryClose();
            worldMapDlg = null;
            if (OpenedAs != null) { worldMapDlg = new GuiDialogWorldMap(capi, asType); worldMapDlg.TryOpen(); }
        }

        GuiDialogWorldMap worldMapDlg;
    }
}
