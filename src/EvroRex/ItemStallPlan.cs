/*
 * Handles the stall plan item. Right-clicking a block opens the placement dialog on the client. A
 * plan that holds a packed stall, read through BEBigStall.PackedLayout, shows its own name and
 * info.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using LHCore.Ui;

namespace EvroRex;

/// <summary>Чертёж лавки: ПКМ по блоку открывает окно закладки; свёрнутая лавка лежит в атрибутах.</summary>
public class ItemStallPlan : Item
{
    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel,
        bool firstEvent, ref EnumHandHandling handling)
    {
        if (blockSel == null) return;
        // Default handling is stopped on both sides, but only the client's first event opens the
        // dialog.
        handling = EnumHandHandling.PreventDefault;
        if (api is not ICoreClientAPI capi || !firstEvent) return;
        // A block with Replaceable of at least 6000 is itself the target; otherwise the target is
        // the cell next to the clicked face.
        BlockPos target = capi.World.BlockAccessor.GetBlock(blockSel.Position).Replaceable >= 6000
            ? blockSel.Position.Copy() : blockSel.Position.AddCopy(blockSel.Face);
        GuiDialogStallPlan.Open(capi, target, BEBigStall.PackedLayout(slot.Itemstack));   // свёрнутая раскладка, если есть
    }

    public override string GetHeldItemName(ItemStack itemStack)
        => BEBigStall.PackedLayout(itemStack) != null ? Lang.Get("evrorex:stallplan-packed-name") : base.GetHeldItemName(itemStack);

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        StallLayout l = BEBigStall.PackedLayout(inSlot?.Itemstack);
        if (l == null) { base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo); return; }
        // The info line shows the stall type, its width text and the packed slot count.
        dsc.AppendLine(Lang.Get("evrorex:stallplan-packed-info", Lang.Get("evrorex:type-" + l.Type), StallLayout.WidthText(l.Width), BEBigStall.PackedSlots(inSlot.Itemstack)));
    }

    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        => new[] { new WorldInteraction { ActionLangCode = "evrorex:stallplan-help", MouseButton = EnumMouseButton.Right } };
}
