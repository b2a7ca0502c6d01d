// Stand-in for the game's base content (Vintagestory.GameContent): the creature item that spawns its
// entity, the bow that shoots an arrow from the bags, and the world map dialog.
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>"creature-CODE": a right click on a block spawns the entity CODE (same domain) on that face.</summary>
    public class ItemCreature : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (blockSel == null) return;
            handling = EnumHandHandling.PreventDefault;
            IWorldAccessor world = byEntity.World;
            if (world.Side != EnumAppSide.Server) return;
            EntityProperties type = world.GetEntityType(new AssetLocation(Code.Domain, Code.Path.Substring(Code.Path.IndexOf('-') + 1)));
            if (type == null) return;
            Entity entity = world.ClassRegistry.CreateEntity(type);
            entity.Properties = type;
            BlockPos at = blockSel.Position.AddCopy(blockSel.Face);
            entity.ServerPos.SetPos(at.X + 0.5, at.Y, at.Z + 0.5);
            entity.Pos.SetFrom(entity.ServerPos);
            world.SpawnEntity(entity);
            if ((byEntity as EntityPlayer)?.Player?.WorldData?.CurrentGameMode != EnumGameMode.Creative)
            {
                slot.TakeOut(1);
                slot.MarkDirty();
            }
        }
    }

    /// <summary>
    /// A bow: with an arrow in the bags the use draws it, and the release shoots it. The stand-in has no
    /// flight: the arrow sticks at once at the aimed point of the aimed block.
    /// </summary>
    public class ItemBow : Item
    {
        static ItemSlot ArrowSlot(EntityAgent byEntity)
        {
            IPlayerInventoryManager inv = (byEntity as EntityPlayer)?.Player?.InventoryManager;
            if (inv == null) return null;
            foreach (string cls in new[] { GlobalConstants.hotBarInvClassName, GlobalConstants.backpackInvClassName })
            {
                IInventory i = inv.GetOwnInventory(cls);
                if (i == null) continue;
                for (int k = 0; k < i.Count; k++)
                    if (i[k]?.Itemstack?.Collectible?.Code?.Path.StartsWith("arrow-") == true) return i[k];
            }
            return null;
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (ArrowSlot(byEntity) == null) return;
            handling = EnumHandHandling.PreventDefault;
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) => true;

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            IWorldAccessor world = byEntity.World;
            if (world.Side != EnumAppSide.Server || blockSel == null) return;
            ItemSlot arrows = ArrowSlot(byEntity);
            if (arrows == null) return;
            ItemStack arrow = arrows.TakeOut(1);
            arrows.MarkDirty();
            EntityProperties type = world.GetEntityType(arrow.Collectible.Code);
            if (type == null) return;
            var e = (EntityProjectileBase)world.ClassRegistry.CreateEntity(type);
            e.Properties = type;
            e.FiredBy = byEntity;
            e.ProjectileStack = arrow;
            e.Damage = arrow.Collectible.Attributes?["damage"].AsFloat(0) ?? 0;
            Vec3d hit = blockSel.HitPosition ?? new Vec3d(0.5, 0.5, 0.5);
            e.ServerPos.SetPos(blockSel.Position.X + hit.X, blockSel.Position.Y + hit.Y, blockSel.Position.Z + hit.Z);
            e.Pos.SetFrom(e.ServerPos);
            e.Stuck = true;
            world.SpawnEntity(e);
            world.PlaySoundAt(new AssetLocation("game", "sounds/bow-release"), byEntity, null, false, 8);
        }
    }

    /// <summary>The world map as a dialog (the map itself is not drawn).</summary>
    public class GuiDialogWorldMap : GuiDialog
    {
        readonly EnumDialogType type;
        public GuiDialogWorldMap(ICoreClientAPI capi, EnumDialogType type) : base(capi) { this.type = type; }
        public override string DialogCode => "worldmap";
        public override EnumDialogType DialogType => type;
    }
}
