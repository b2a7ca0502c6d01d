// Stand-in for the game's API (Vintagestory.API.Common): block entities that hold an inventory.
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IBlockEntityContainer
    {
        IInventory Inventory { get; }
        string InventoryClassName { get; }
    }

    public abstract class BlockEntityContainer : BlockEntity, IBlockEntityContainer
    {
        // Wires the inventory to this block entity (id, api, position).
        protected InWorldContainer container;

        public abstract InventoryBase Inventory { get; }
        public abstract string InventoryClassName { get; }
        IInventory IBlockEntityContainer.Inventory => Inventory;

        protected BlockEntityContainer()
        {
            container = new InWorldContainer(this);
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            container.LateInit();
            // The container tick: contents perish as time goes by.
            RegisterGameTickListener(OnTick, 10000);
        }

        protected virtual void OnTick(float dt)
        {
            if (Api?.Side != EnumAppSide.Server) return;
            InventoryBase inv = Inventory;
            for (int i = 0; i < inv.Count; i++)
            {
                ItemSlot slot = inv[i];
                if (slot?.Itemstack?.Collectible?.TransitionableProps == null) continue;
                slot.Itemstack.Collectible.UpdateAndGetTransitionStates(Api.World, slot);
            }
        }

        // Broken: the contents drop at the block's centre (server only).
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            if (Api?.Side == EnumAppSide.Server) Inventory.DropAll(new Vec3d(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5));
            base.OnBlockBroken(byPlayer);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            container.ToTreeAttributes(tree);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            container.FromTreeAttributes(tree, worldForResolving);
        }
    }

    // The link between a container block entity and its inventory; the inventory is stored
    // under "inventory" in the block entity's tree.
    public class InWorldContainer
    {
        readonly BlockEntityContainer be;
        InventoryBase wired;

        public InWorldContainer(BlockEntityContainer be)
        {
            this.be = be;
        }

        public InventoryBase Inventory => be.Inventory;

        // Forgets the inventory set up before (it was replaced).
        public void Reset()
        {
            wired = null;
        }

        // Gives the current inventory its id, api and position.
        public void LateInit()
        {
            if (be.Api == null) return;
            InventoryBase inv = be.Inventory;
            BlockPos pos = be.Pos;
            inv.LateInitialize(be.InventoryClassName + "-" + pos.X + "/" + pos.Y + "/" + pos.Z, be.Api);
            inv.Pos = pos;
            inv.ResolveBlocksOrItems();
            wired = inv;
        }

        public void ToTreeAttributes(ITreeAttribute tree)
        {
            InventoryBase inv = be.Inventory;
            if (inv == null) return;
            var invTree = new TreeAttribute();
            inv.ToTreeAttributes(invTree);
            tree["inventory"] = invTree;
        }

        public void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            ITreeAttribute invTree = tree.GetTreeAttribute("inventory");
            if (invTree == null) return;
            InventoryBase inv = be.Inventory;
            inv.FromTreeAttributes(invTree);
            if (inv.Api != null) inv.ResolveBlocksOrItems();
            else if (worldForResolving != null)
            {
                for (int i = 0; i < inv.Count; i++) inv[i]?.Itemstack?.ResolveBlockOrItem(worldForResolving);
            }
        }
    }
}
