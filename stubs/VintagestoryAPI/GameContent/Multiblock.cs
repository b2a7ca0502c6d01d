// Stand-in for the game's base content (Vintagestory.GameContent): multiblocks (a controller block plus filler blocks that point back to it).
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>A controller that gives the boxes of its filler cells (offset = from the filler to the controller).</summary>
    public interface IMultiBlockColSelBoxes
    {
        Cuboidf[] MBGetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos, Vec3i offset);
        Cuboidf[] MBGetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos, Vec3i offset);
    }

    /// <summary>A controller that handles the interaction with its filler cells.</summary>
    public interface IMultiBlockInteract
    {
        bool MBOnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, Vec3i offset);
        bool MBOnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, Vec3i offset);
        void MBOnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, Vec3i offset);
        bool MBOnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason, Vec3i offset);
        bool MBDoPartialSelection(IWorldAccessor world, BlockPos pos, Vec3i offset);
        ItemStack MBOnPickBlock(IWorldAccessor world, BlockPos pos, Vec3i offset);
        WorldInteraction[] MBGetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection blockSel, IPlayer forPlayer, Vec3i offset);
        BlockSounds MBGetSounds(IBlockAccessor blockAccessor, BlockSelection blockSel, ItemStack stack, Vec3i offset);
    }

    /// <summary>
    /// A filler cell of a multiblock. Its code ends in three offset parts toward the controller
    /// ("0", "p1" = +1, "n2" = -2), e.g. game:multiblock-monolithic-p1-0-n1. Boxes, clicks and
    /// breaking go to the controller.
    /// </summary>
    public class BlockMultiblock : Block
    {
        public Vec3i OffsetInv = new Vec3i(0, 0, 0);

        public static string OffsetCode(int v) => v == 0 ? "0" : (v > 0 ? "p" + v : "n" + (-v));

        static int ParseOffset(string s)
        {
            if (string.IsNullOrEmpty(s) || s == "0") return 0;
            int.TryParse(s.Substring(1), out int v);
            return s[0] == 'n' ? -v : v;
        }

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            OffsetInv = new Vec3i(ParseOffset(LastCodePart(2)), ParseOffset(LastCodePart(1)), ParseOffset(LastCodePart(0)));
        }

        BlockPos ControllerPos(BlockPos pos) => pos.AddCopy(OffsetInv.X, OffsetInv.Y, OffsetInv.Z);

        BlockSelection AtController(BlockSelection sel)
        {
            BlockSelection s = sel.Clone();
            s.Position = ControllerPos(sel.Position);
            return s;
        }

        public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            Block ctrl = blockAccessor.GetBlock(ControllerPos(pos));
            if (ctrl is IMultiBlockColSelBoxes mb) return mb.MBGetCollisionBoxes(blockAccessor, pos, OffsetInv);
            return base.GetCollisionBoxes(blockAccessor, pos);
        }

        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            Block ctrl = blockAccessor.GetBlock(ControllerPos(pos));
            if (ctrl is IMultiBlockColSelBoxes mb) return mb.MBGetSelectionBoxes(blockAccessor, pos, OffsetInv);
            return base.GetSelectionBoxes(blockAccessor, pos);
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            Block ctrl = world.BlockAccessor.GetBlock(ControllerPos(blockSel.Position));
            if (ctrl is IMultiBlockInteract mb) return mb.MBOnBlockInteractStart(world, byPlayer, blockSel, OffsetInv);
            return ctrl != null && ctrl.Id != 0 && ctrl.OnBlockInteractStart(world, byPlayer, AtController(blockSel));
        }

        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            Block ctrl = world.BlockAccessor.GetBlock(ControllerPos(blockSel.Position));
            if (ctrl is IMultiBlockInteract mb) return mb.MBOnBlockInteractStep(secondsUsed, world, byPlayer, blockSel, OffsetInv);
            return ctrl != null && ctrl.Id != 0 && ctrl.OnBlockInteractStep(secondsUsed, world, byPlayer, AtController(blockSel));
        }

        public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            Block ctrl = world.BlockAccessor.GetBlock(ControllerPos(blockSel.Position));
            if (ctrl is IMultiBlockInteract mb) { mb.MBOnBlockInteractStop(secondsUsed, world, byPlayer, blockSel, OffsetInv); return; }
            if (ctrl != null && ctrl.Id != 0) ctrl.OnBlockInteractStop(secondsUsed, world, byPlayer, AtController(blockSel));
        }

        public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
        {
            Block ctrl = world.BlockAccessor.GetBlock(ControllerPos(blockSel.Position));
            if (ctrl is IMultiBlockInteract mb) return mb.MBOnBlockInteractCancel(secondsUsed, world, byPlayer, blockSel, cancelReason, OffsetInv);
            return ctrl != null && ctrl.Id != 0 && ctrl.OnBlockInteractCancel(secondsUsed, world, byPlayer, AtController(blockSel), cancelReason);
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            Block ctrl = world.BlockAccessor.GetBlock(ControllerPos(selection.Position));
            if (ctrl is IMultiBlockInteract mb) return mb.MBGetPlacedBlockInteractionHelp(world, selection, forPlayer, OffsetInv);
            return ctrl == null || ctrl.Id == 0 ? new WorldInteraction[0] : ctrl.GetPlacedBlockInteractionHelp(world, AtController(selection), forPlayer);
        }

        public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
        {
            Block ctrl = world.BlockAccessor.GetBlock(ControllerPos(pos));
            if (ctrl is IMultiBlockInteract mb) return mb.MBOnPickBlock(world, pos, OffsetInv);
            return ctrl == null || ctrl.Id == 0 ? null : ctrl.OnPickBlock(world, ControllerPos(pos));
        }

        public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
        {
            Block ctrl = world.BlockAccessor.GetBlock(ControllerPos(pos));
            return ctrl == null || ctrl.Id == 0 ? base.GetPlacedBlockName(world, pos) : ctrl.GetPlacedBlockName(world, ControllerPos(pos));
        }

        /// <summary>Breaking a filler breaks the controller (which removes the other fillers).</summary>
        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            BlockPos cpos = ControllerPos(pos);
            Block ctrl = world.BlockAccessor.GetBlock(cpos);
            if (ctrl == null || ctrl.Id == 0 || ctrl is BlockMultiblock) { world.BlockAccessor.SetBlock(0, pos); return; }
            world.BlockAccessor.BreakBlock(cpos, byPlayer, dropQuantityMultiplier);
        }

        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f) => new ItemStack[0];
    }

    /// <summary>
    /// Makes a block take several cells: properties sizex/sizey/sizez and cposition {x,y,z} (the
    /// controller's cell in the box). Placing fills the other cells with fillers, removing clears them.
    /// </summary>
    public class BlockBehaviorMultiblock : BlockBehavior
    {
        public int SizeX = 1, SizeY = 1, SizeZ = 1;
        public Vec3i ControllerPositionRel = new Vec3i(0, 0, 0);
        public string type = "monolithic";

        public BlockBehaviorMultiblock(Block block) : base(block) { }

        public override void Initialize(JsonObject properties)
        {
            base.Initialize(properties);
            SizeX = properties?["sizex"]?.AsInt(1) ?? 1;
            SizeY = properties?["sizey"]?.AsInt(1) ?? 1;
            SizeZ = properties?["sizez"]?.AsInt(1) ?? 1;
            type = properties?["type"]?.AsString("monolithic") ?? "monolithic";
            JsonObject c = properties?["cposition"];
            if (c != null && c.Exists) ControllerPositionRel = new Vec3i(c["x"].AsInt(0), c["y"].AsInt(0), c["z"].AsInt(0));
        }

        /// <summary>Calls onBlock for every cell (controller included) until it answers false.</summary>
        public void IterateOverEach(BlockPos controllerPos, Func<BlockPos, bool> onBlock)
        {
            var tmp = new BlockPos(controllerPos.dimension);
            for (int dx = 0; dx < SizeX; dx++)
                for (int dy = 0; dy < SizeY; dy++)
                    for (int dz = 0; dz < SizeZ; dz++)
                    {
                        tmp.Set(controllerPos.X + dx - ControllerPositionRel.X, controllerPos.Y + dy - ControllerPositionRel.Y, controllerPos.Z + dz - ControllerPositionRel.Z);
                        if (!onBlock(tmp)) return;
                    }
        }

        public override bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode)
        {
            bool free = true;
            IterateOverEach(blockSel.Position, p =>
            {
                if (p.Equals(blockSel.Position)) return true;
                Block b = world.BlockAccessor.GetBlock(p);
                if (b != null && b.Replaceable < 6000 && b.Id != 0) { free = false; return false; }
                return true;
            });
            if (!free)
            {
                handling = EnumHandling.PreventDefault;
                failureCode = "notenoughspace";
            }
            return free;
        }

        /// <summary>Places the controller the usual way, then a filler in every other cell.</summary>
        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode)
        {
            handling = EnumHandling.PreventDefault;
            if (!block.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
            if (!block.DoPlaceBlock(world, byPlayer, blockSel, itemstack)) return false;
            BlockPos cpos = blockSel.Position.Copy();
            IterateOverEach(cpos, p =>
            {
                if (p.Equals(cpos)) return true;
                string code = "multiblock-" + type + "-" + BlockMultiblock.OffsetCode(cpos.X - p.X) + "-" + BlockMultiblock.OffsetCode(cpos.Y - p.Y) + "-" + BlockMultiblock.OffsetCode(cpos.Z - p.Z);
                Block filler = world.GetBlock(new AssetLocation("game", code));
                if (filler != null) world.BlockAccessor.SetBlock(filler.Id, p.Copy());
                return true;
            });
            return true;
        }

        /// <summary>Removing the controller clears the fillers that point to it.</summary>
        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos, ref EnumHandling handling)
        {
            BlockPos cpos = pos.Copy();
            IterateOverEach(cpos, p =>
            {
                if (p.Equals(cpos)) return true;
                if (world.BlockAccessor.GetBlock(p) is BlockMultiblock mb
                    && p.X + mb.OffsetInv.X == cpos.X && p.Y + mb.OffsetInv.Y == cpos.Y && p.Z + mb.OffsetInv.Z == cpos.Z)
                {
                    world.BlockAccessor.SetBlock(0, p.Copy());
                }
                return true;
            });
        }
    }
}
