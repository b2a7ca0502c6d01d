// Stand-in for the game's API (Vintagestory.API.Common): blocks, with the game's placing, breaking and interaction flow.
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class Block : CollectibleObject
    {
        // Filled by the game from the JSON type file.
        public int BlockId;
        public string EntityClass;
        public BlockBehavior[] BlockBehaviors = new BlockBehavior[0];
        public BlockEntityBehaviorType[] BlockEntityBehaviors = new BlockEntityBehaviorType[0];
        public CompositeShape Shape;
        public Dictionary<string, CompositeTexture> Textures = new Dictionary<string, CompositeTexture>();
        public EnumDrawType DrawType = EnumDrawType.Cube;
        public BlockSounds Sounds;
        public float Resistance = 2f;
        public byte[] LightHsv = new byte[3];
        public int Replaceable;
        public bool Climbable;
        public string LiquidCode;
        // Solid faces in BlockFacing index order (north, east, south, west, up, down).
        public bool[] SideSolid = { true, true, true, true, true, true };
        public Cuboidf[] CollisionBoxes = { new Cuboidf(0, 0, 0, 1, 1, 1) };
        public Cuboidf[] SelectionBoxes = { new Cuboidf(0, 0, 0, 1, 1, 1) };
        public Cuboidf[] ParticleCollisionBoxes;
        // Client particles the block gives off (see ShouldReceiveClientParticleTicks).
        public AdvancedParticleProperties[] ParticleProperties;
        // When true, right-clicking the placed block goes to the block even with a block in hand.
        public bool PlacedPriorityInteract;
        /// <summary>What breaking drops ("drops" in JSON); null drops the block itself.</summary>
        public BlockDropItemStack[] Drops;

        public override int Id => BlockId;
        public override EnumItemClass ItemClass => EnumItemClass.Block;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            foreach (BlockBehavior bh in BlockBehaviors) bh.OnLoaded(api);
        }

        public virtual bool IsLiquid() => LiquidCode != null;

        public virtual bool IsClimbable(BlockPos pos) => Climbable;

        // Whether this block, standing in the world, may be replaced by the given one.
        public virtual bool IsReplacableBy(Block block)
        {
            return (IsLiquid() || Replaceable >= 6000) && block.Replaceable < Replaceable;
        }

        // Whether another block may attach to the given face of this one.
        public virtual bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace, Cuboidi attachmentArea = null)
        {
            return SideSolid[blockFace.Index];
        }

        public virtual byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null)
        {
            return LightHsv;
        }

        public virtual BlockSounds GetSounds(IBlockAccessor blockAccessor, BlockSelection blockSel, ItemStack stack = null)
        {
            return Sounds;
        }

        // ---- Behaviors ----

        public T GetBehavior<T>() where T : BlockBehavior
        {
            foreach (BlockBehavior bh in BlockBehaviors) if (bh is T t) return t;
            return null;
        }

        public bool HasBehavior<T>(bool withInheritance = false) where T : BlockBehavior
        {
            foreach (BlockBehavior bh in BlockBehaviors)
            {
                if (withInheritance ? bh is T : bh.GetType() == typeof(T)) return true;
            }
            return false;
        }

        public override T GetCollectibleInterface<T>()
        {
            if (this is T self) return self;
            foreach (BlockBehavior bh in BlockBehaviors) if (bh is T t) return t;
            return null;
        }

        // ---- Placing ----

        // The horizontal facing that looks from the block towards the player.
        public static BlockFacing[] SuggestedHVOrientation(IPlayer byPlayer, BlockSelection blockSel)
        {
            BlockPos pos = blockSel.Position;
            double hx = blockSel.HitPosition?.X ?? 0.5, hz = blockSel.HitPosition?.Z ?? 0.5;
            double dx = byPlayer.Entity.Pos.X - (pos.X + hx);
            double dz = byPlayer.Entity.Pos.Z - (pos.Z + hz);
            BlockFacing facing = Math.Abs(dx) > Math.Abs(dz)
                ? (dx > 0 ? BlockFacing.EAST : BlockFacing.WEST)
                : (dz > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH);
            return new[] { facing };
        }

        // Behaviors first; a behavior that handles the call decides, otherwise the cell must be
        // replaceable and the player must have access to it.
        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
        {
            bool result = true;
            bool preventDefault = false;
            foreach (BlockBehavior bh in BlockBehaviors)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                bool ok = bh.CanPlaceBlock(world, byPlayer, blockSel, ref handling, ref failureCode);
                if (handling != EnumHandling.PassThrough) { result &= ok; preventDefault = true; }
                if (handling == EnumHandling.PreventSubsequent) return result;
            }
            if (preventDefault) return result;

            Block there = world.BlockAccessor.GetBlock(blockSel.Position);
            if (there != null && there.Id != 0 && !there.IsReplacableBy(this))
            {
                failureCode = "notreplaceable";
                return false;
            }
            if (byPlayer != null && world.Claims != null && !world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak))
            {
                failureCode = "claimed";
                return false;
            }
            return true;
        }

        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            bool result = true;
            bool preventDefault = false;
            foreach (BlockBehavior bh in BlockBehaviors)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                bool ok = bh.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref handling, ref failureCode);
                if (handling != EnumHandling.PassThrough) { result &= ok; preventDefault = true; }
                if (handling == EnumHandling.PreventSubsequent) return result;
            }
            if (preventDefault) return result;

            if (!CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
            return DoPlaceBlock(world, byPlayer, blockSel, itemstack);
        }

        // Sets the block; the accessor then calls OnBlockPlaced, which creates the block entity.
        public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            world.BlockAccessor.SetBlock(BlockId, blockSel.Position, byItemStack);
            return true;
        }

        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null)
        {
            if (EntityClass != null) world.BlockAccessor.SpawnBlockEntity(EntityClass, blockPos, byItemStack);
        }

        // ---- Breaking and removal ----

        // Mining: each tick takes dt off the remaining resistance.
        public virtual float OnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
        {
            // In this stub, each tick subtracts only dt from the remaining resistance. The game's
            // Block also scales the amount by the mining speed of the held tool for the block's
            // material.
            return remainingResistance - dt;
        }

        // Drops (not for creative players), tells the block entity, then leaves air.
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            // Behaviors are not consulted here in this stub, unlike the game's Block, whose
            // OnBlockBroken first passes the call to each BlockBehavior and lets a behavior that
            // handles it stop the default breaking.
            if (world.Side == EnumAppSide.Server && (byPlayer == null || byPlayer.WorldData?.CurrentGameMode != EnumGameMode.Creative))
            {
                ItemStack[] drops = GetDrops(world, pos, byPlayer, dropQuantityMultiplier);
                if (drops != null)
                {
                    foreach (ItemStack drop in drops)
                    {
                        if (drop != null) world.SpawnItemEntity(drop, new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5));
                    }
                }
                if (Sounds?.Break != null) world.PlaySoundAt(Sounds.Break, pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5, byPlayer);
            }
            if (EntityClass != null) world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
            world.BlockAccessor.SetBlock(0, pos);
        }

        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            if (Drops == null) return new[] { new ItemStack(this) };
            var list = new List<ItemStack>();
            foreach (BlockDropItemStack d in Drops)
            {
                CollectibleObject c = d.Type == EnumItemClass.Item ? world.GetItem(d.Code) : world.GetBlock(d.Code);
                // This stub always uses the quantity's average, floored at 1, and ignores
                // dropQuantityMultiplier. In the game, each BlockDropItemStack rolls its NatFloat
                // quantity at random and scales it by that multiplier.
                if (c != null) list.Add(new ItemStack(c, Math.Max(1, (int)(d.Quantity?.avg ?? 1))));
            }
            return list.ToArray();
        }

        // Called when the block is replaced or removed; behaviors first.
        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            foreach (BlockBehavior bh in BlockBehaviors)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                bh.OnBlockRemoved(world, pos, ref handling);
                if (handling == EnumHandling.PreventSubsequent) return;
            }
        }

        public virtual void OnBlockExploded(IWorldAccessor world, BlockPos pos, BlockPos explosionCenter, EnumBlastType blastType, string ignitedByPlayerUid)
        {
            if (world.Side == EnumAppSide.Server)
            {
                ItemStack[] drops = GetDrops(world, pos, null);
                if (drops != null)
                {
                    foreach (ItemStack drop in drops)
                    {
                        if (drop != null) world.SpawnItemEntity(drop, new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5));
                    }
                }
            }
            if (EntityClass != null) world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(null);
            world.BlockAccessor.SetBlock(0, pos);
        }

        public virtual double GetBlastResistance(IWorldAccessor world, BlockPos pos, Vec3f blastDirectionVector, EnumBlastType blastType)
        {
            return Resistance;
        }

        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
        {
        }

        // ---- Interaction (right mouse on the placed block) ----

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            return false;
        }

        public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            return false;
        }

        public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
        }

        public virtual bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
        {
            return true;
        }

        // ---- Hover info and picking ----

        public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
        {
            return new ItemStack(this);
        }

        public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
        {
            ItemStack stack = OnPickBlock(world, pos);
            return stack != null ? stack.GetName() : GetHeldItemName(new ItemStack(this));
        }

        // The block entity's info lines.
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            var sb = new StringBuilder();
            world.BlockAccessor.GetBlockEntity(pos)?.GetBlockInfo(forPlayer, sb);
            return sb.ToString().TrimEnd();
        }

        public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            return new WorldInteraction[0];
        }

        // ---- Boxes ----

        // Whether the selection boxes are aimed at one by one.
        public virtual bool DoPartialSelection(IWorldAccessor world, BlockPos pos)
        {
            return false;
        }

        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            return CollisionBoxes;
        }

        public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            return SelectionBoxes;
        }

        public virtual Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            return ParticleCollisionBoxes ?? CollisionBoxes;
        }

        // ---- Client: meshes and particles ----

        public virtual void OnJsonTesselation(ref MeshData sourceMesh, ref int[] lightRgbsByCorner, BlockPos pos, Block[] chunkExtBlocks, int extIndex3d)
        {
        }

        public virtual bool ShouldReceiveClientParticleTicks(IWorldAccessor world, IPlayer player, BlockPos pos, out bool isWindAffected)
        {
            isWindAffected = false;
            return ParticleProperties != null && ParticleProperties.Length > 0;
        }

        // Spawns the block's particles at the block.
        public virtual void OnAsyncClientParticleTick(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking)
        {
            if (ParticleProperties == null) return;
            foreach (AdvancedParticleProperties p in ParticleProperties)
            {
                p.WindAffectednesAtPos = windAffectednessAtPos;
                p.basePos.X = pos.X;
                p.basePos.Y = pos.Y;
                p.basePos.Z = pos.Z;
                manager.Spawn(p);
            }
        }
    }

    // One entry of a block's drops: block or item, its code and how many.
    public class BlockDropItemStack
    {
        public EnumItemClass Type = EnumItemClass.Block;
        public AssetLocation Code;
        public NatFloat Quantity;
    }

    // A block entity behavior named in a block's JSON, with its properties.
    public class BlockEntityBehaviorType
    {
        public string Name;
        public JsonObject properties;
    }
}
