// Stand-in for the game's API (Vintagestory.API.Common): the common base of blocks and items.
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract class CollectibleObject
    {
        // Filled by the game from the JSON type file.
        public AssetLocation Code;
        public Datastructures.OrderedDictionary<string, string> Variant = new Datastructures.OrderedDictionary<string, string>();
        public JsonObject Attributes;
        public int MaxStackSize = 64;
        public int Durability;
        public EnumTool? Tool;
        /// <summary>Damage of a hit with this in hand ("attackpower" in JSON).</summary>
        public float AttackPower = 0.5f;
        public EnumItemStorageFlags StorageFlags = EnumItemStorageFlags.General;
        public CombustibleProperties CombustibleProps;
        public FoodNutritionProperties NutritionProps;
        public TransitionableProperties[] TransitionableProps;
        public string[] CreativeInventoryTabs;
        public CreativeTabAndStackList[] CreativeInventoryStacks;

        protected ICoreAPI api;

        public abstract int Id { get; }
        public abstract EnumItemClass ItemClass { get; }

        public virtual void OnLoaded(ICoreAPI api) { this.api = api; }
        public virtual void OnUnloaded(ICoreAPI api) { }

        public virtual float GetAttackPower(ItemStack withItemStack) => AttackPower;

        // ---- Names and info ----

        public virtual string GetHeldItemName(ItemStack itemStack)
        {
            string type = ItemClass == EnumItemClass.Block ? "block" : "item";
            return Lang.GetMatchingL(Lang.CurrentLocale, Code.Domain + ":" + type + "-" + Code.Path);
        }

        /// <summary>
        /// The game's version also lists nutrition, burning, perishing and storage details. This
        /// stub appends only the durability line and the description.
        /// </summary>
        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            ItemStack stack = inSlot?.Itemstack;
            if (stack == null) return;
            int max = GetMaxDurability(stack);
            if (max > 1) dsc.AppendLine(Lang.Get("Durability: {0} / {1}", GetRemainingDurability(stack), max));
            string descKey = Code.Domain + ":" + (ItemClass == EnumItemClass.Block ? "blockdesc-" : "itemdesc-") + Code.Path;
            if (Lang.HasTranslation(descKey)) dsc.AppendLine(Lang.Get(descKey));
        }

        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            return new WorldInteraction[0];
        }

        // ---- Held attack (left mouse with the collectible in hand, before mining) ----

        public virtual void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling)
        {
        }

        // ---- Held use (right mouse with the collectible in hand) ----

        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
        }

        /// <summary>
        /// Returns false and does nothing here. In the game, the base held-use methods drive eating
        /// for stacks with nutrition properties, which this stub does not do.
        /// </summary>
        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            return false;
        }

        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
        }

        public virtual bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
        {
            return true;
        }

        public virtual string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity forEntity)
        {
            return Attributes?["heldTpUseAnimation"].AsString("interactstatic") ?? "interactstatic";
        }

        // ---- Tool modes ----

        public virtual SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel)
        {
            return null;
        }

        public virtual int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection)
        {
            return 0;
        }

        public virtual void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode)
        {
        }

        // ---- Durability: max from the type, remaining in the stack attribute "durability" ----

        public virtual int GetMaxDurability(ItemStack itemstack)
        {
            return Durability;
        }

        public virtual int GetRemainingDurability(ItemStack itemstack)
        {
            return itemstack.Attributes.GetInt("durability", GetMaxDurability(itemstack));
        }

        public virtual void SetDurability(ItemStack itemstack, int amount)
        {
            itemstack.Attributes.SetInt("durability", amount);
        }

        /// <summary>
        /// When durability runs out, this stub only empties the slot and marks it dirty. The game's
        /// version also plays a tool break sound.
        /// </summary>
        public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1)
        {
            ItemStack stack = itemslot?.Itemstack;
            if (stack == null || GetMaxDurability(stack) <= 0) return;
            int left = GetRemainingDurability(stack) - amount;
            SetDurability(stack, left);
            if (left <= 0) itemslot.Itemstack = null;
            itemslot.MarkDirty();
        }

        // ---- Properties by stack ----

        public virtual FoodNutritionProperties GetNutritionProperties(IWorldAccessor world, ItemStack itemstack, Entity forEntity)
        {
            return NutritionProps;
        }

        public virtual CombustibleProperties GetCombustibleProperties(IWorldAccessor world, ItemStack stack, BlockPos pos)
        {
            return CombustibleProps;
        }

        // The collectible itself when it implements T.
        public virtual T GetCollectibleInterface<T>() where T : class
        {
            return this as T;
        }

        // ---- Transitions (perishing): state kept in the stack attribute tree "transitionstate" ----

        public virtual TransitionState[] UpdateAndGetTransitionStates(IWorldAccessor world, ItemSlot inslot)
        {
            ItemStack stack = inslot?.Itemstack;
            TransitionableProperties[] props = TransitionableProps;
            if (stack == null || props == null || props.Length == 0) return null;

            // This is a simplified model with one stored hour count per transition and fixed fresh
            // hours. In the game, fresh hours vary per stack and more state is kept in this tree,
            // so levels here need not match the game.
            ITreeAttribute attr = stack.Attributes.GetTreeAttribute("transitionstate");
            double nowHours = world.Calendar.TotalHours;
            if (attr == null)
            {
                attr = new TreeAttribute();
                stack.Attributes["transitionstate"] = attr;
                attr.SetDouble("lastUpdatedTotalHours", nowHours);
            }
            double last = attr.GetDouble("lastUpdatedTotalHours", nowHours);
            double passed = Math.Max(0, nowHours - last);
            attr.SetDouble("lastUpdatedTotalHours", nowHours);

            var states = new TransitionState[props.Length];
            for (int i = 0; i < props.Length; i++)
            {
                TransitionableProperties p = props[i];
                string key = "transitioned" + i;
                float mul = inslot.Inventory?.GetTransitionSpeedMul(p.Type, stack) ?? 1f;
                double done = attr.GetDouble(key) + passed * mul;
                attr.SetDouble(key, done);
                float level = p.TransitionHours <= 0 ? 1f : (float)Math.Max(0, Math.Min(1, (done - p.FreshHours) / p.TransitionHours));
                states[i] = new TransitionState { Props = p, TransitionLevel = level };
                if (level >= 1f)
                {
                    // Fully transitioned: the stack turns into its transitioned stack (e.g. rot).
                    inslot.Itemstack = OnTransitionNow(world, inslot, p);
                    inslot.MarkDirty();
                    return states;
                }
            }
            return states;
        }

        // The stack that replaces a fully transitioned one; null when nothing is given.
        ItemStack OnTransitionNow(IWorldAccessor world, ItemSlot slot, TransitionableProperties props)
        {
            if (props.TransitionedStack == null || !props.TransitionedStack.Resolve(world)) return null;
            ItemStack made = props.TransitionedStack.ResolvedItemstack.Clone();
            made.StackSize = Math.Max(1, (int)(slot.Itemstack.StackSize * props.TransitionRatio));
            return made;
        }

        // ---- Code parts and variants ----

        public string FirstCodePart(int atPosition = 0)
        {
            string[] parts = Code.Path.Split('-');
            return atPosition < parts.Length ? parts[atPosition] : null;
        }

        public string LastCodePart(int posFromRight = 0)
        {
            string[] parts = Code.Path.Split('-');
            int i = parts.Length - 1 - posFromRight;
            return i >= 0 ? parts[i] : null;
        }

        public AssetLocation CodeWithVariant(string type, string value)
        {
            return CodeWithVariants(new Dictionary<string, string> { [type] = value });
        }

        // The code with some variant groups set to other states; the variant states are the
        // last parts of the code, in group order.
        public AssetLocation CodeWithVariants(Dictionary<string, string> valuesByType)
        {
            string[] parts = Code.Path.Split('-');
            int start = parts.Length - Variant.Count;
            if (start < 0) return null;
            int i = 0;
            foreach (var kv in Variant)
            {
                if (valuesByType.TryGetValue(kv.Key, out string value)) parts[start + i] = value;
                i++;
            }
            return new AssetLocation(Code.Domain, string.Join("-", parts));
        }

        public AssetLocation CodeWithVariants(string[] types, string[] values)
        {
            var d = new Dictionary<string, string>();
            for (int i = 0; i < types.Length; i++) d[types[i]] = values[i];
            return CodeWithVariants(d);
        }
    }

    // The transition state of one stack for one transition type.
    public class TransitionState
    {
        public TransitionableProperties Props;
        public float TransitionLevel;
    }

    // A creative inventory entry: the tabs and the stacks shown there.
    public class CreativeTabAndStackList
    {
        public string[] Tabs;
        public JsonItemStack[] Stacks;
    }
}
