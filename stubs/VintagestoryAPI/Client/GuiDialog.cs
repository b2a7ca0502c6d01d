// Stand-in for the game's API (Vintagestory.API.Client): the dialog base classes (plain, block entity, block entity inventory), dialog types, gui style and fonts.
using System;
using Cairo;
using Vintagestory.API.Config;

namespace Vintagestory.API.Client
{
    public enum EnumDialogType
    {
        Dialog,
        HUD
    }

    /// <summary>A client dialog: opened and closed through TryOpen/TryClose, listed in capi.Gui.OpenedGuis while open.</summary>
    public abstract class GuiDialog : IDisposable
    {
        protected ICoreClientAPI capi;
        protected bool opened;
        protected bool focused;

        /// <summary>Fired after the dialog was opened.</summary>
        public event Action OnOpened;
        /// <summary>Fired after the dialog was closed.</summary>
        public event Action OnClosed;

        protected GuiDialog(ICoreClientAPI capi)
        {
            this.capi = capi;
        }

        /// <summary>The hotkey code that toggles this dialog, or null.</summary>
        public virtual string ToggleKeyCombinationCode => null;
        /// <summary>A name telling dialogs apart.</summary>
        public virtual string DialogCode => GetType().Name;
        public virtual string DebugName => GetType().Name;
        public virtual EnumDialogType DialogType => EnumDialogType.Dialog;
        /// <summary>True if the mouse is released (cursor shown) while the dialog is open.</summary>
        public virtual bool PrefersUngrabbedMouse => false;
        public virtual bool Focusable => true;
        public virtual bool Focused => focused;

        public virtual bool IsOpened()
        {
            return opened;
        }

        public virtual bool TryOpen()
        {
            return TryOpen(true);
        }

        /// <summary>Opens the dialog (registers it as open, then OnGuiOpened and OnOpened); false if already open.</summary>
        public virtual bool TryOpen(bool withFocus)
        {
            if (opened) return false;
            opened = true;
            capi.Gui.DialogOpened(this);
            if (withFocus) Focus();
            OnGuiOpened();
            OnOpened?.Invoke();
            return true;
        }

        /// <summary>Closes the dialog (removes it from the open ones, then OnGuiClosed and OnClosed); false if not open.</summary>
        public virtual bool TryClose()
        {
            if (!opened) return false;
            opened = false;
            focused = false;
            capi.Gui.DialogClosed(this);
            OnGuiClosed();
            OnClosed?.Invoke();
            return true;
        }

        public virtual void Toggle()
        {
            if (IsOpened()) TryClose();
            else TryOpen();
        }

        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }

        /// <summary>Brings the dialog to the front and gives it the keyboard.</summary>
        public virtual void Focus()
        {
            if (!Focusable) return;
            focused = true;
            capi.Gui.RequestFocus(this);
        }

        public virtual void UnFocus()
        {
            focused = false;
        }

        /// <summary>Called once per frame while open.</summary>
        public virtual void OnRenderGUI(float deltaTime) { }

        public virtual void Dispose() { }
    }

    /// <summary>Fonts and colours of the default gui.</summary>
    public static class GuiStyle
    {
        public const string StandardFontName = "sans-serif";
        public const string DecorativeFontName = "Lora";
        public const double NormalFontSize = 20;
        public const double SmallFontSize = 16;
    }

    /// <summary>A font: family, size before gui scaling, weight and colour, set up on a Cairo context.</summary>
    public class CairoFont
    {
        public string Fontname;
        public double UnscaledFontsize;
        public FontWeight FontWeight = FontWeight.Normal;
        public FontSlant Slant = FontSlant.Normal;
        public double[] Color;

        public CairoFont(double unscaledFontSize, string fontName, double[] color)
        {
            UnscaledFontsize = unscaledFontSize;
            Fontname = fontName;
            Color = color;
        }

        public CairoFont WithWeight(FontWeight weight)
        {
            FontWeight = weight;
            return this;
        }

        /// <summary>Selects this font (size scaled by the gui scale) and its colour on ctx.</summary>
        public void SetupContext(Context ctx)
        {
            ctx.SelectFontFace(Fontname, Slant, FontWeight);
            ctx.SetFontSize(UnscaledFontsize * RuntimeEnv.GUIScale);
            if (Color != null) ctx.SetSourceRGBA(Color[0], Color[1], Color[2], Color.Length > 3 ? Color[3] : 1);
        }
    }
}

namespace Vintagestory.API.Client
{
    using Vintagestory.API.Common;
    using Vintagestory.API.MathTools;

    /// <summary>A dialog that belongs to a block entity; it closes itself when the player walks away.</summary>
    public abstract class GuiDialogBlockEntity : GuiDialog
    {
        public string DialogTitle;
        public BlockPos BlockEntityPosition;
        public InventoryBase Inventory;

        protected GuiDialogBlockEntity(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, ICoreClientAPI capi) : base(capi)
        {
            DialogTitle = dialogTitle;
            Inventory = inventory;
            BlockEntityPosition = blockEntityPos;
        }

        public override string DialogCode => "blockentity-" + BlockEntityPosition;
        public override bool PrefersUngrabbedMouse => true;
    }

    /// <summary>The plain grid-of-slots dialog of a container block entity.</summary>
    public class GuiDialogBlockEntityInventory : GuiDialogBlockEntity
    {
        /// <summary>Slots per row.</summary>
        public int Columns;

        public GuiDialogBlockEntityInventory(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, int cols, ICoreClientAPI capi)
            : base(dialogTitle, inventory, blockEntityPos, capi)
        {
            Columns = cols;
        }
    }
}
