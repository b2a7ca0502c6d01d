// Stand-in for the game's base content (Vintagestory.GameContent): container blocks (liquid containers, cooking pots, meals, crates, barrels, typed containers) and their texture sources.
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>Something a collectible in a container slot can make its own mesh with.</summary>
    public interface IContainedMeshSource
    {
        MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos);
    }

    public interface ILiquidInterface
    {
        float CapacityLitres { get; }
        ItemStack GetContent(ItemStack containerStack);
    }

    public interface ILiquidSource : ILiquidInterface
    {
        ItemStack TryTakeContent(ItemStack containerStack, int quantityItems);
    }

    public interface ILiquidSink : ILiquidInterface
    {
        int TryPutLiquid(ItemStack containerStack, ItemStack liquidStack, float desiredLitres);
    }

    /// <summary>A block that holds a meal.</summary>
    public interface IBlockMealContainer
    {
        string GetRecipeCode(IWorldAccessor world, ItemStack containerStack);
        float GetQuantityServings(IWorldAccessor world, ItemStack containerStack);
        ItemStack[] GetNonEmptyContents(IWorldAccessor world, ItemStack containerStack);
    }

    /// <summary>A block whose stack keeps other stacks in its attributes ("contents", by slot index).</summary>
    public class BlockContainer : Block
    {
        public virtual ItemStack[] GetContents(IWorldAccessor world, ItemStack itemstack)
        {
            ITreeAttribute tree = itemstack?.Attributes?.GetTreeAttribute("contents");
            if (tree == null) return new ItemStack[0];
            int n = 0;
            foreach (var kv in tree) if (int.TryParse(kv.Key, out int i)) n = Math.Max(n, i + 1);
            var stacks = new ItemStack[n];
            for (int i = 0; i < n; i++)
            {
                stacks[i] = tree.GetItemstack(i.ToString());
                if (stacks[i] != null && world != null) stacks[i].ResolveBlockOrItem(world);
            }
            return stacks;
        }

        public virtual ItemStack[] GetNonEmptyContents(IWorldAccessor world, ItemStack itemstack)
        {
            var list = new List<ItemStack>();
            foreach (var st in GetContents(world, itemstack)) if (st != null) list.Add(st);
            return list.ToArray();
        }

        public virtual void SetContents(ItemStack containerStack, ItemStack[] stacks)
        {
            var tree = new TreeAttribute();
            for (int i = 0; i < (stacks?.Length ?? 0); i++) if (stacks[i] != null) tree.SetItemstack(i.ToString(), stacks[i]);
            containerStack.Attributes["contents"] = tree;
        }
    }

    /// <summary>Buckets, jugs, barrels: hold one liquid stack, measured in litres through its waterTightContainerProps.</summary>
    public class BlockLiquidContainerBase : BlockContainer, ILiquidSource, ILiquidSink
    {
        public virtual float CapacityLitres => Attributes?["capacityLitres"]?.AsFloat(10f) ?? 10f;

        public static WaterTightContainableProps GetContainableProps(ItemStack stack)
        {
            JsonObject obj = stack?.ItemAttributes?["waterTightContainerProps"];
            return obj != null && obj.Exists ? obj.AsObject<WaterTightContainableProps>(null, stack.Collectible.Code.Domain) : null;
        }

        public ItemStack GetContent(ItemStack containerStack)
        {
            ItemStack[] stacks = GetContents(api?.World, containerStack);
            return stacks.Length > 0 ? stacks[0] : null;
        }

        public void SetContent(ItemStack containerStack, ItemStack content)
        {
            if (content == null || content.StackSize <= 0) { containerStack.Attributes.RemoveAttribute("contents"); return; }
            SetContents(containerStack, new[] { content });
        }

        public float GetCurrentLitres(ItemStack containerStack)
        {
            ItemStack content = GetContent(containerStack);
            if (content == null) return 0;
            WaterTightContainableProps props = GetContainableProps(content);
            return content.StackSize / (props?.ItemsPerLitre ?? 1f);
        }

        /// <summary>Takes up to that many items of the liquid out; null when empty.</summary>
        public ItemStack TryTakeContent(ItemStack containerStack, int quantityItems)
        {
            ItemStack content = GetContent(containerStack);
            if (content == null || quantityItems <= 0) return null;
            ItemStack taken = content.Clone();
            taken.StackSize = Math.Min(quantityItems, content.StackSize);
            content.StackSize -= taken.StackSize;
            SetContent(containerStack, content);
            return taken;
        }

        /// <summary>Puts up to desiredLitres of the liquid in (same liquid or empty container, up to the capacity); returns the items moved.</summary>
        public int TryPutLiquid(ItemStack containerStack, ItemStack liquidStack, float desiredLitres)
        {
            if (liquidStack == null) return 0;
            WaterTightContainableProps props = GetContainableProps(liquidStack);
            if (props == null) return 0;
            float perLitre = props.ItemsPerLitre;
            ItemStack content = GetContent(containerStack);
            if (content != null && !content.Equals(api?.World, liquidStack, API.Config.GlobalConstants.IgnoredStackAttributes)) return 0;
            int have = content?.StackSize ?? 0;
            int room = (int)(CapacityLitres * perLitre) - have;
            int move = Math.Min(Math.Min(room, (int)(desiredLitres * perLitre)), liquidStack.StackSize);
            if (move <= 0) return 0;
            ItemStack next = content ?? liquidStack.Clone();
            next.StackSize = have + move;
            SetContent(containerStack, next);
            return move;
        }
    }

    /// <summary>A barrel.</summary>
    public class BlockBarrel : BlockLiquidContainerBase
    {
        /// <summary>The texture of what a barrel holds: a liquid's container texture or the item's inContainerTexture; fill from 0 to 1.</summary>
        public static ITexPositionSource getContentTexture(ICoreClientAPI capi, ItemStack stack, out float fillHeight)
        {
            fillHeight = 0;
            if (stack == null) return null;
            WaterTightContainableProps props = GetContainableProps(stack);
            CompositeTexture tex = props?.Texture;
            if (props != null)
            {
                fillHeight = Math.Min(1f, stack.StackSize / props.ItemsPerLitre / 50f);
            }
            else
            {
                tex = stack.ItemAttributes?["inContainerTexture"]?.AsObject<CompositeTexture>(null, stack.Collectible.Code.Domain);
                fillHeight = Math.Min(1f, stack.StackSize / (float)Math.Max(1, stack.Collectible.MaxStackSize));
            }
            return tex == null ? null : new ContainerTextureSource(capi, stack, tex);
        }
    }

    /// <summary>A pot with cooked food: servings, recipe and ingredients are kept in the stack's attributes.</summary>
    public class BlockCookedContainerBase : BlockContainer, IBlockMealContainer
    {
        public float GetQuantityServings(IWorldAccessor world, ItemStack byItemStack) => byItemStack?.Attributes?.GetFloat("quantityServings") ?? 0;

        public void SetQuantityServings(IWorldAccessor world, ItemStack byItemStack, float value)
        {
            byItemStack.Attributes.SetFloat("quantityServings", value);
        }

        public string GetRecipeCode(IWorldAccessor world, ItemStack containerStack) => containerStack?.Attributes?.GetString("recipeCode");

        /// <summary>
        /// Fills an empty bowl (attribute mealContainer, meal block in mealBlockCode) with one serving
        /// from the pot in potslot; an emptied pot turns into its emptiedBlockCode.
        /// </summary>
        public virtual bool ServeIntoStack(ItemSlot bowlSlot, ItemSlot potslot, IWorldAccessor world)
        {
            ItemStack pot = potslot?.Itemstack;
            ItemStack bowl = bowlSlot?.Itemstack;
            if (pot == null || bowl == null || world.Side == EnumAppSide.Client) return true;
            float servings = GetQuantityServings(world, pot);
            if (servings <= 0) return false;
            string mealCode = bowl.ItemAttributes?["mealBlockCode"]?.AsString();
            if (mealCode == null) return false;
            Block mealBlock = world.GetBlock(new AssetLocation(mealCode));
            if (mealBlock == null) return false;

            float moved = Math.Min(1f, servings);
            var meal = new ItemStack(mealBlock);
            meal.Attributes["contents"] = pot.Attributes.GetTreeAttribute("contents")?.Clone() ?? new TreeAttribute();
            meal.Attributes.SetString("recipeCode", GetRecipeCode(world, pot));
            meal.Attributes.SetFloat("quantityServings", moved);
            bowlSlot.Itemstack = meal;
            bowlSlot.MarkDirty();

            SetQuantityServings(world, pot, servings - moved);
            if (servings - moved <= 0)
            {
                string emptied = Attributes?["emptiedBlockCode"]?.AsString();
                Block empty = emptied == null ? null : world.GetBlock(new AssetLocation(emptied));
                potslot.Itemstack = empty == null ? null : new ItemStack(empty);
            }
            potslot.MarkDirty();
            return true;
        }
    }

    /// <summary>A cooking pot with a finished meal.</summary>
    public class BlockCookedContainer : BlockCookedContainerBase
    {
    }

    /// <summary>A bowl with a meal.</summary>
    public class BlockMeal : BlockContainer, IBlockMealContainer
    {
        public float GetQuantityServings(IWorldAccessor world, ItemStack byItemStack) => byItemStack?.Attributes?.GetFloat("quantityServings") ?? 0;
        public string GetRecipeCode(IWorldAccessor world, ItemStack containerStack) => containerStack?.Attributes?.GetString("recipeCode");
    }

    /// <summary>A crucible or mold with ore to smelt.</summary>
    public class BlockSmeltingContainer : Block
    {
    }

    /// <summary>A crucible with molten metal.</summary>
    public class BlockSmeltedContainer : Block
    {
    }

    /// <summary>Chests, baskets and the like whose look depends on a "type" (the block's "shape" attribute by type).</summary>
    public class BlockGenericTypedContainer : Block
    {
        // Right-click opens the block entity's container.
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
            => world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityOpenableContainer be
                ? be.OnPlayerRightClick(byPlayer, blockSel) : base.OnBlockInteractStart(world, byPlayer, blockSel);

        public MeshData GenMesh(ICoreClientAPI capi, string type, string shapename, ITesselatorAPI tesselator = null, Vec3f rotation = null, int altTexNumber = 0)
        {
            if (shapename == null) return null;
            tesselator ??= capi.Tesselator;
            var loc = new AssetLocation(shapename);
            if (!loc.HasDomain()) loc.Domain = Code.Domain;
            Shape shape = Vintagestory.API.Common.Shape.TryGet(capi, loc.WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
            if (shape == null) return null;
            tesselator.TesselateShape("typedcontainer-" + type, shape, out MeshData mesh, tesselator.GetTextureSource(this, altTexNumber), rotation);
            return mesh;
        }
    }

    /// <summary>The look of one crate type.</summary>
    public class CrateTypeProperties
    {
        public CompositeShape Shape;
        public string RotatatableInterval;
        public int QuantitySlots = 16;
    }

    /// <summary>Crate types by code, read from the block's "properties" attribute.</summary>
    public class BlockCrateProperties
    {
        public Dictionary<string, CrateTypeProperties> Properties = new Dictionary<string, CrateTypeProperties>();
        public string[] Types = new string[0];
        public string DefaultType = "wood-aged";

        public CrateTypeProperties this[string type]
        {
            get
            {
                if (type != null && Properties.TryGetValue(type, out var p)) return p;
                Properties.TryGetValue("*", out p);
                return p;
            }
        }
    }

    /// <summary>A crate: one kind of item, a label and a lid.</summary>
    public class BlockCrate : BlockContainer
    {
        public BlockCrateProperties Props;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            Props = Attributes?["properties"]?.AsObject<BlockCrateProperties>(null, Code.Domain);
        }

        public MeshData GenMesh(ICoreClientAPI capi, ItemStack contentStack, string type, string label, string lidState, CompositeShape cshape, Vec3f rotation = null)
        {
            if (cshape?.Base == null) return null;
            var loc = cshape.Base.Clone();
            if (!loc.HasDomain()) loc.Domain = Code.Domain;
            Shape shape = Vintagestory.API.Common.Shape.TryGet(capi, loc.WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
            if (shape == null) return null;
            capi.Tesselator.TesselateShape("crate-" + type + "-" + lidState, shape, out MeshData mesh, capi.Tesselator.GetTextureSource(this), rotation);
            return mesh;
        }
    }

    /// <summary>Texture source for container contents: every texture code gives the contents' texture.</summary>
    public class ContainerTextureSource : ITexPositionSource
    {
        readonly ICoreClientAPI capi;
        readonly ItemStack forContents;
        readonly CompositeTexture contentTexture;

        public ContainerTextureSource(ICoreClientAPI capi, ItemStack forContents, CompositeTexture contentTexture)
        {
            this.capi = capi;
            this.forContents = forContents;
            this.contentTexture = contentTexture;
        }

        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                if (contentTexture != null && capi.BlockTextureAtlas.GetOrInsertTexture(contentTexture, out _, out TextureAtlasPosition pos)) return pos;
                return capi.BlockTextureAtlas.UnknownTexturePosition;
            }
        }
    }
}
