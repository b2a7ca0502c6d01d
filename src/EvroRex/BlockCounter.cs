/*
 * Manages a market counter that takes up a row of cells, Width columns wide, laid out from the
 * base by BEBigStall.CellPos and the block's rotation. Fits reports whether those cells are free
 * and supported, and PlaceParts fills every cell except the base with part blocks that record the
 * base position. On removal, only parts that still point back to this base are cleared. Collision
 * boxes, selection boxes, info text and interaction help all come from the BECounter block entity,
 * with base behaviour used when it is absent. Drops and pick block both yield the counter plan
 * item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorriVel.Decor;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace EvroRex;

/// <summary>
/// The market counter. It spans several cells; the extra cells are stall part blocks pointing back to
/// the base, which are removed with it. Collision and selection come from the counter's block entity,
/// and the drop is the counter plan.
/// </summary>
public class BlockCounter : BlockStall, IMultiBlockColSelBoxes
{
	public int Width
	{
		get
		{
			int n;
			// The first character of the size variant is skipped and the rest is parsed, so "w3"
			// gives 3. A missing variant reads as "w1", and text that cannot be parsed also gives
			// 1.
			return int.TryParse((Variant?["size"] ?? "w1").Substring(1), out n) ? n : 1;
		}
	}

	float Rot => LorraViaSystem.RotYOf(this);

	public IEnumerable<BlockPos> Cells(BlockPos basePos, int height)
	{
		for (int c = 0; c < Width; c++)
		{
			// Yields every column in turn, and within each column the cells from the bottom up, so
			// Width 2 and height 2 give four positions.
			for (int y = 0; y < height; y++) yield return BEBigStall.CellPos(basePos, c, Rot).Up(y);
		}
	}

	/// <summary>Every cell is empty and the width of it is standing on something.</summary>
	public bool Fits(IWorldAccessor world, BlockPos basePos, int height, out string failure)
	{
		failure = null;
		var blocks = world.BlockAccessor;

		foreach (var pos in Cells(basePos, height))
		{
			var block = blocks.GetBlock(pos);
			// A cell counts as free only if it is empty (Id 0) or has Replaceable of at least
			// 6000; any other block fails the whole check.
			if (block != null && block.Id != 0 && block.Replaceable < 6000)
			{
				failure = "evrorex-counter-nospace";
				return false;
			}
		}

		// Only the bottom row needs support: every column must stand on a solid block that is not
		// liquid and not replaceable.
		for (int c = 0; c < Width; c++)
		{
			var below = blocks.GetBlock(BEBigStall.CellPos(basePos, c, Rot).DownCopy());
			if (below == null || below.Id == 0 || below.IsLiquid() || below.Replaceable >= 6000)
			{
				failure = "evrorex-counter-needsupport";
				return false;
			}
		}

		return true;
	}

	/// <summary>Fills every cell but the base with a part block pointing back to the base.</summary>
	public void PlaceParts(IWorldAccessor world, BlockPos basePos, int height)
	{
		var part = world.GetBlock(new AssetLocation("evrorex", "bigstallpart"));
		// Nothing is placed if the part block is not registered.
		if (part == null) return;

		foreach (var pos in Cells(basePos, height))
		{
			if (pos.Equals(basePos)) continue;
			// Each part stores the base position, which removal later uses to find the parts that
			// belong to this counter.
			world.BlockAccessor.SetBlock(part.Id, pos);
			(world.BlockAccessor.GetBlockEntity(pos) as BEBigStallPart)?.Set(basePos);
		}
	}

	public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
	{
		if (world.Side == EnumAppSide.Server)
		{
			// Scans the three rows PlaceParts can fill (canopy and stand) in every column.
			foreach (var other in Cells(pos, 3))
			{
				if (other.Equals(pos)) continue;
				if (world.BlockAccessor.GetBlock(other) is not BlockBigStallPart) continue;
				// Parts whose stored base is some other position belong to another stall and are
				// left in place.
				if (world.BlockAccessor.GetBlockEntity(other) is not BEBigStallPart part || !part.BasePos.Equals(pos)) continue;
				world.BlockAccessor.SetBlock(0, other);
			}
		}

		base.OnBlockRemoved(world, pos);
	}

	/// <summary>
	/// Uses the block entity at the offset cell if one is there, otherwise the entity at pos
	/// itself.
	/// </summary>
	BECounter BE(IBlockAccessor ba, BlockPos pos, Vec3i offset)
		=> (ba.GetBlockEntity(pos.AddCopy(offset.X, offset.Y, offset.Z)) as BECounter)
		?? (ba.GetBlockEntity(pos) as BECounter);

	public override Cuboidf[] GetCollisionBoxes(IBlockAccessor ba, BlockPos pos)
		=> BE(ba, pos, Vec3i.Zero)?.Boxes(Vec3i.Zero, false) ?? base.GetCollisionBoxes(ba, pos);

	public override Cuboidf[] GetSelectionBoxes(IBlockAccessor ba, BlockPos pos)
		=> BE(ba, pos, Vec3i.Zero)?.Boxes(Vec3i.Zero, true) ?? base.GetSelectionBoxes(ba, pos);

	public override Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor ba, BlockPos pos)
		=> GetCollisionBoxes(ba, pos);

	/// <summary>The boxes of the cell at the given offset, as the counter's block entity reports them.</summary>
	public Cuboidf[] MBGetCollisionBoxes(IBlockAccessor ba, BlockPos pos, Vec3i offset)
		=> BE(ba, pos, offset)?.Boxes(offset, false) ?? Array.Empty<Cuboidf>();

	public Cuboidf[] MBGetSelectionBoxes(IBlockAccessor ba, BlockPos pos, Vec3i offset)
		=> BE(ba, pos, offset)?.Boxes(offset, true) ?? Array.Empty<Cuboidf>();

	/// <summary>
	/// Placement is always allowed at this level; free space and support are checked separately by
	/// Fits.
	/// </summary>
	public override bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
		=> true;

	public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
	{
		var drop = world.GetItem(new AssetLocation("evrorex:counterplan"));
		return drop != null ? new[] { new ItemStack(drop) } : Array.Empty<ItemStack>();
	}

	public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
		=> GetDrops(world, pos, null).FirstOrDefault();

	public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
	{
		if (world.BlockAccessor.GetBlockEntity(pos) is not BECounter be) return base.GetPlacedBlockInfo(world, pos, forPlayer);

		var sb = new StringBuilder();
		// While the counter is unbuilt, the info text shows only build progress, without the base
		// block info.
		if (!be.Built)
		{
			be.DescribeBuild(sb);
			return sb.ToString();
		}

		sb.Append(base.GetPlacedBlockInfo(world, pos, forPlayer));
		be.DescribeCells(forPlayer, sb);

		return sb.ToString();
	}

	public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
	{
		if (world.BlockAccessor.GetBlockEntity(selection.Position) is BECounter be)
		{
			var help = be.BuildHelp(world, forPlayer);
			// If the entity gives no help, or an empty array, the base help is shown instead.
			if (help != null && help.Length > 0) return help;
		}

		return base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);
	}
}
