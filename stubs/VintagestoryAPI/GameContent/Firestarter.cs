// Stand-in for the game's base content (Vintagestory.GameContent): the firestarter item, which lights an IIgnitable block while held on it.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>
    /// Held on a block: asks the block's IIgnitable with growing seconds (one step each frame) while
    /// it answers Ignitable; when it answers IgniteNow the hold ends and, on the server,
    /// OnTryIgniteBlockOver lights it.
    /// </summary>
    public class ItemFirestarter : Item
    {
        static IIgnitable Target(EntityAgent byEntity, BlockSelection blockSel)
            => blockSel == null ? null : byEntity.World.BlockAccessor.GetBlock(blockSel.Position)?.GetCollectibleInterface<IIgnitable>();

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            IIgnitable ign = Target(byEntity, blockSel);
            if (ign == null) return;
            EnumIgniteState state = ign.OnTryIgniteBlock(byEntity, blockSel.Position, 0);
            if (state == EnumIgniteState.NotIgnitable) return;
            handling = EnumHandHandling.PreventDefault;
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            IIgnitable ign = Target(byEntity, blockSel);
            return ign != null && ign.OnTryIgniteBlock(byEntity, blockSel.Position, secondsUsed) == EnumIgniteState.Ignitable;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            IIgnitable ign = Target(byEntity, blockSel);
            if (ign == null || byEntity.World.Side != EnumAppSide.Server) return;
            if (ign.OnTryIgniteBlock(byEntity, blockSel.Position, secondsUsed) != EnumIgniteState.IgniteNow) return;
            EnumHandling handled = EnumHandling.PassThrough;
            ign.OnTryIgniteBlockOver(byEntity, blockSel.Position, secondsUsed, ref handled);
        }
    }
}
