// Stand-in for the game's API (Vintagestory.API.Common): item stacks.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    /// <summary>A number of one block or item, with its own attribute tree.</summary>
    public class ItemStack
    {
        protected EnumItemClass itemclass;
        protected int itemId;
        protected int stacksize;
        protected Item item;
        protected Block block;
        protected ITreeAttribute stackAttributes = new TreeAttribute();
        protected ITreeAttribute tempAttributes = new TreeAttribute();

        public ItemStack() { }

        public ItemStack(Block block, int stacksize = 1)
        {
            if (block == null) throw new ArgumentNullException(nameof(block));
            this.block = block;
            itemclass = EnumItemClass.Block;
            itemId = block.BlockId;
            this.stacksize = stacksize;
        }

        public ItemStack(Item item, int stacksize = 1)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            this.item = item;
            itemclass = EnumItemClass.Item;
            itemId = item.Id;
            this.stacksize = stacksize;
        }

        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            if (collectible == null) throw new ArgumentNullException(nameof(collectible));
            if (collectible is Block b)
            {
                block = b;
                itemclass = EnumItemClass.Block;
                itemId = b.BlockId;
            }
            else
            {
                item = collectible as Item;
                itemclass = EnumItemClass.Item;
                itemId = collectible.Id;
            }
            this.stacksize = stacksize;
        }

        /// <summary>Reads a stack written by ToBytes; call ResolveBlockOrItem afterwards.</summary>
        public ItemStack(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                FromBytes(reader);
            }
        }

        public ItemStack(BinaryReader reader)
        {
            FromBytes(reader);
        }

        public ItemStack(BinaryReader reader, IWorldAccessor resolver)
        {
            FromBytes(reader);
            ResolveBlockOrItem(resolver);
        }

        public EnumItemClass Class
        {
            get { return itemclass; }
            set { itemclass = value; }
        }

        public int Id
        {
            get { return itemId; }
            set { itemId = value; }
        }

        public int StackSize
        {
            get { return stacksize; }
            set { stacksize = value; }
        }

        public Item Item => item;

        public Block Block => block;

        public CollectibleObject Collectible => itemclass == EnumItemClass.Block ? block : item;

        /// <summary>The collectible's own attributes (from its JSON).</summary>
        public JsonObject ItemAttributes => Collectible?.Attributes;

        public ITreeAttribute Attributes
        {
            get { return stackAttributes; }
            set { stackAttributes = value; }
        }

        /// <summary>Attributes that are not saved and not sent.</summary>
        public ITreeAttribute TempAttributes
        {
            get { return tempAttributes; }
            set { tempAttributes = value; }
        }

        /// <summary>Same class, id and attributes (without the ignored ones); the size is not compared.</summary>
        public bool Equals(IWorldAccessor worldForResolve, ItemStack sourceStack, params string[] ignoreAttributeSubTrees)
        {
            if (sourceStack == null) return false;
            return itemclass == sourceStack.itemclass
                && itemId == sourceStack.itemId
                && SameTree(worldForResolve, stackAttributes, sourceStack.stackAttributes, ignoreAttributeSubTrees);
        }

        /// <summary>This stack can stand in for the given one: same thing, and every attribute it has matches.</summary>
        public bool Satisfies(ItemStack sourceStack)
        {
            if (sourceStack == null) return false;
            if (itemclass != sourceStack.itemclass || itemId != sourceStack.itemId) return false;
            return SameTree(null, stackAttributes, sourceStack.stackAttributes, GlobalConstants.IgnoredStackAttributes);
        }

        public ItemStack Clone()
        {
            var copy = new ItemStack
            {
                itemclass = itemclass,
                itemId = itemId,
                stacksize = stacksize,
                item = item,
                block = block,
                stackAttributes = stackAttributes == null ? new TreeAttribute() : stackAttributes.Clone(),
                tempAttributes = tempAttributes == null ? new TreeAttribute() : tempAttributes.Clone(),
            };
            return copy;
        }

        public ItemStack GetEmptyClone()
        {
            var copy = Clone();
            copy.stacksize = 0;
            return copy;
        }

        public string GetName() => Collectible?.GetHeldItemName(this);

        /// <summary>Finds the block or item for the stored class and id; false if the world has none.</summary>
        public bool ResolveBlockOrItem(IWorldAccessor resolver)
        {
            // A null resolver gives false in this stub and leaves the stack unresolved; the game's
            // method calls the resolver directly, so a null one would throw.
            if (resolver == null) return false;
            if (itemclass == EnumItemClass.Block)
            {
                block = resolver.GetBlock(itemId);
                if (block == null) return false;
            }
            else
            {
                item = resolver.GetItem(itemId);
                if (item == null) return false;
            }
            return true;
        }

        /// <summary>Checks a stack read from the save against the world; false if the block or item is gone.</summary>
        public bool FixMapping(IWorldAccessor resolver) => ResolveBlockOrItem(resolver);

        public void ToBytes(BinaryWriter writer)
        {
            writer.Write((int)itemclass);
            writer.Write(itemId);
            writer.Write(stacksize);
            (stackAttributes ?? new TreeAttribute()).ToBytes(writer);
        }

        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms))
                {
                    ToBytes(writer);
                }
                return ms.ToArray();
            }
        }

        public void FromBytes(BinaryReader reader)
        {
            itemclass = (EnumItemClass)reader.ReadInt32();
            itemId = reader.ReadInt32();
            stacksize = reader.ReadInt32();
            var tree = new TreeAttribute();
            tree.FromBytes(reader);
            stackAttributes = tree;
        }

        public override string ToString()
        {
            return stacksize + "x " + (itemclass == EnumItemClass.Block ? "Block" : "Item") + " Id " + itemId
                + ", Code " + (Collectible?.Code?.ToString() ?? "?");
        }

        /// <summary>Compares two trees by value, leaving out the named keys (paths "a/b" reach into sub-trees).</summary>
        private static bool SameTree(IWorldAccessor world, ITreeAttribute a, ITreeAttribute b, string[] ignore)
        {
            a = a ?? new TreeAttribute();
            b = b ?? new TreeAttribute();
            return a.Equals(world, b, ignore ?? new string[0]);
        }
    }
}
