// Stand-in for the game's base content (Vintagestory.GameContent): the fire pit block, its block entity (fuel burns once lit) and its contents renderer.
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public enum EnumFirepitModel
    {
        Normal = 0,
        Spit = 1,
        Wide = 2
    }

    /// <summary>A renderer that draws a stack in a fire pit in place of the plain contents renderer (e.g. a pot).</summary>
    public interface IInFirepitRenderer : IRenderer
    {
    }

    /// <summary>A block that lets a held item light things (torches, burning fires).</summary>
    public class BlockBehaviorCanIgnite : BlockBehavior
    {
        /// <summary>
        /// This behavior has an empty body, so a held block with it lights nothing, unlike the
        /// game's behavior, which runs the held ignition itself.
        /// </summary>
        public BlockBehaviorCanIgnite(Block block) : base(block) { }
    }

    /// <summary>The fire pit: shift-click puts one unit of fuel (or meltable) in, a plain click opens it.</summary>
    public class BlockFirepit : Block, IIgnitable
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (blockSel == null) return false;
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityFirepit bef) return false;

            ItemSlot slot = byPlayer?.InventoryManager?.ActiveHotbarSlot;
            if (slot?.Itemstack != null && byPlayer.Entity?.Controls?.ShiftKey == true)
            {
                CombustibleProperties props = slot.Itemstack.Collectible.GetCombustibleProperties(world, slot.Itemstack, blockSel.Position);
                ItemSlot target = props == null ? null
                    : props.BurnTemperature > 0 && props.BurnDuration > 0 ? bef.fuelSlot
                    : props.MeltingPoint > 0 ? bef.inputSlot : null;
                if (target != null && slot.TryPutInto(world, target, 1) > 0)
                {
                    slot.MarkDirty();
                    target.MarkDirty();
                    bef.MarkDirty(true);
                    return true;
                }
            }
            return bef.OnPlayerRightClick(byPlayer, blockSel);
        }

        public virtual EnumIgniteState OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting)
        {
            var bef = api.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityFirepit;
            if (bef == null || !bef.IsBurning) return EnumIgniteState.NotIgnitable;
            return secondsIgniting > 2 ? EnumIgniteState.IgniteNow : EnumIgniteState.Ignitable;
        }

        public virtual EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting)
        {
            var bef = api.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityFirepit;
            return bef == null ? EnumIgniteState.NotIgnitable : bef.GetIgnitableState(secondsIgniting);
        }

        public virtual void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling)
        {
            var bef = api.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityFirepit;
            if (bef != null && !bef.canIgniteFuel)
            {
                bef.canIgniteFuel = true;
                bef.extinguishedTotalHours = api.World.Calendar.TotalHours;
                bef.MarkDirty(true);
            }
            handling = EnumHandling.PreventDefault;
        }
    }

    /// <summary>
    /// The fire pit's block entity: slot 0 fuel, 1 input, 2 output. Once lit (canIgniteFuel), fuel
    /// burns one unit after another; without fuel the fire goes out. A "burnstate" variant of the
    /// block follows the fire (lit, extinct).
    /// </summary>
    public class BlockEntityFirepit : BlockEntityOpenableContainer, IHeatSource
    {
        internal InventoryGeneric inventory;
        private FirepitContentsRenderer renderer;

        public bool canIgniteFuel;
        public double extinguishedTotalHours;
        public float fuelBurnTime;
        public float maxFuelBurnTime;
        public float furnaceTemperature = 20;

        public BlockEntityFirepit()
        {
            inventory = new InventoryGeneric(3, null, null, null);
        }

        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "stove";
        public override string DialogTitle => Lang.Get("Firepit");

        public ItemSlot fuelSlot => inventory[0];
        public ItemSlot inputSlot => inventory[1];
        public ItemSlot outputSlot => inventory[2];
        public ItemStack fuelStack { get => fuelSlot.Itemstack; set { fuelSlot.Itemstack = value; fuelSlot.MarkDirty(); } }
        public ItemStack inputStack { get => inputSlot.Itemstack; set { inputSlot.Itemstack = value; inputSlot.MarkDirty(); } }
        public ItemStack outputStack { get => outputSlot.Itemstack; set { outputSlot.Itemstack = value; outputSlot.MarkDirty(); } }

        public bool IsBurning => fuelBurnTime > 0;
        public bool IsSmoldering => canIgniteFuel && !IsBurning;

        /// <summary>What sits over the fire: a pot (wide), something on the spit, or nothing.</summary>
        public EnumFirepitModel CurrentModel
        {
            get
            {
                ItemStack st = inputStack ?? outputStack;
                if (st == null) return EnumFirepitModel.Normal;
                if (st.Collectible is BlockCookedContainerBase || st.Collectible.Attributes?["cookingContainerSlots"].Exists == true) return EnumFirepitModel.Wide;
                if (st.Collectible is BlockSmeltingContainer || st.Collectible is BlockSmeltedContainer) return EnumFirepitModel.Wide;
                return EnumFirepitModel.Spit;
            }
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            inventory.SlotModified += OnSlotModified;
            if (api.Side == EnumAppSide.Server) RegisterGameTickListener(OnBurnTick, 100);
            if (api is ICoreClientAPI capi)
            {
                renderer = new FirepitContentsRenderer(capi, Pos);
                capi.Event.RegisterRenderer(renderer, EnumRenderStage.Opaque, "firepit");
                UpdateRenderer();
            }
        }

        void OnSlotModified(int slotId)
        {
            UpdateRenderer();
            if (Api?.Side == EnumAppSide.Server) MarkDirty(true);
        }

        void UpdateRenderer()
        {
            if (renderer == null) return;
            renderer.ContentStack = inputStack ?? outputStack;
        }

        /// <summary>
        /// Only fuel is spent here: the input stack is never heated, so nothing is smelted or
        /// cooked into the output slot, unlike the game's fire pit, which does both while it burns.
        /// </summary>
        void OnBurnTick(float dt)
        {
            bool wasBurning = IsBurning;
            if (fuelBurnTime > 0)
            {
                fuelBurnTime = Math.Max(0, fuelBurnTime - dt);
            }
            if (fuelBurnTime <= 0 && canIgniteFuel)
            {
                CombustibleProperties props = fuelStack?.Collectible.GetCombustibleProperties(Api.World, fuelStack, Pos);
                if (props != null && props.BurnDuration > 0)
                {
                    maxFuelBurnTime = fuelBurnTime = props.BurnDuration;
                    // The temperature jumps straight to the fuel's burn temperature, and it drops
                    // straight back to 20 when the fire goes out, where the game's fire pit warms
                    // and cools gradually.
                    furnaceTemperature = props.BurnTemperature;
                    fuelSlot.TakeOut(1);
                    fuelSlot.MarkDirty();
                }
                else if (wasBurning || fuelStack == null)
                {
                    canIgniteFuel = false;
                    furnaceTemperature = 20;
                    extinguishedTotalHours = Api.World.Calendar.TotalHours;
                }
            }
            if (wasBurning != IsBurning)
            {
                setBlockState(IsBurning ? "lit" : "extinct");
                MarkDirty(true);
            }
        }

        /// <summary>Exchanges the block for its "burnstate" variant (when it has one).</summary>
        public void setBlockState(string state)
        {
            if (Block?.Variant == null || !Block.Variant.ContainsKey("burnstate") || Block.Variant["burnstate"] == state) return;
            Block next = Api.World.GetBlock(Block.CodeWithVariant("burnstate", state));
            if (next == null) return;
            Api.World.BlockAccessor.ExchangeBlock(next.Id, Pos);
            Block = next;
        }

        /// <summary>A fire pit with fuel that is not burning can be lit; after 3 seconds it lights.</summary>
        public EnumIgniteState GetIgnitableState(float secondsIgniting)
        {
            if (fuelSlot.Empty || IsBurning) return EnumIgniteState.NotIgnitablePreventDefault;
            return secondsIgniting > 3 ? EnumIgniteState.IgniteNow : EnumIgniteState.Ignitable;
        }

        public float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos)
        {
            return IsBurning ? 10 : (IsSmoldering ? 0.25f : 0);
        }

        public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            if (Api.Side == EnumAppSide.Client)
            {
                toggleInventoryDialogClient(byPlayer, () =>
                    new GuiDialogBlockEntityInventory(DialogTitle, Inventory, Pos, 3, Api as ICoreClientAPI));
            }
            return true;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetFloat("furnaceTemperature", furnaceTemperature);
            tree.SetFloat("fuelBurnTime", fuelBurnTime);
            tree.SetFloat("maxFuelBurnTime", maxFuelBurnTime);
            tree.SetBool("canIgniteFuel", canIgniteFuel);
            tree.SetDouble("extinguishedTotalHours", extinguishedTotalHours);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            furnaceTemperature = tree.GetFloat("furnaceTemperature", 20);
            fuelBurnTime = tree.GetFloat("fuelBurnTime");
            maxFuelBurnTime = tree.GetFloat("maxFuelBurnTime");
            canIgniteFuel = tree.GetBool("canIgniteFuel");
            extinguishedTotalHours = tree.GetDouble("extinguishedTotalHours");
            UpdateRenderer();
        }

        public override void GetBlockInfo(IPlayer forPlayer, System.Text.StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            if (IsBurning) dsc.AppendLine(Lang.Get("Burning, {0}°C", (int)furnaceTemperature));
        }

        public override void OnBlockRemoved()
        {
            DisposeRenderer();
            base.OnBlockRemoved();
        }

        public override void OnBlockUnloaded()
        {
            DisposeRenderer();
            base.OnBlockUnloaded();
        }

        void DisposeRenderer()
        {
            if (renderer == null) return;
            (Api as ICoreClientAPI)?.Event.UnregisterRenderer(renderer, EnumRenderStage.Opaque);
            renderer.Dispose();
            renderer = null;
        }
    }

    /// <summary>Draws what sits in a fire pit (the stand-in counts frames and keeps the stack and its transform).</summary>
    public class FirepitContentsRenderer : IRenderer
    {
        readonly ICoreClientAPI capi;
        readonly BlockPos pos;
        public ItemStack ContentStack;
        public IInFirepitRenderer contentStackRenderer;
        public ModelTransform Transform;
        public int FramesRendered;

        public FirepitContentsRenderer(ICoreClientAPI capi, BlockPos pos)
        {
            this.capi = capi;
            this.pos = pos;
            Transform = new ModelTransform { Translation = new Vec3f(0, 0, 0), Rotation = new Vec3f(0, 0, 0), Origin = new Vec3f(0.5f, 0, 0.5f) };
        }

        public double RenderOrder => 0.5;
        public int RenderRange => 48;

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (contentStackRenderer != null) { contentStackRenderer.OnRenderFrame(deltaTime, stage); return; }
            if (ContentStack == null) return;
            FramesRendered++;
        }

        public void Dispose()
        {
            contentStackRenderer?.Dispose();
        }
    }
}
