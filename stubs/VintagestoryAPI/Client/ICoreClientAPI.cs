// Stand-in for the game's API (Vintagestory.API.Client): the client side API and its parts (world, events, network, render, gui, input).
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    /// <summary>The client side API handed to mod systems and blocks on the client.</summary>
    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        new IClientEventAPI Event { get; }
        new IClientNetworkAPI Network { get; }

        ITesselatorAPI Tesselator { get; }
        ITesselatorManager TesselatorManager { get; }
        IBlockTextureAtlasAPI BlockTextureAtlas { get; }
        IItemTextureAtlasAPI ItemTextureAtlas { get; }
        IRenderAPI Render { get; }
        IGuiAPI Gui { get; }
        IInputAPI Input { get; }

        bool IsGamePaused { get; }
        /// <summary>Milliseconds since the client started.</summary>
        long ElapsedMilliseconds { get; }

        /// <summary>Shows a red error message above the hotbar.</summary>
        void TriggerIngameError(object sender, string errorCode, string text);
        /// <summary>Shows a message in the player's chat window (nothing is sent).</summary>
        void ShowChatMessage(string message);
        /// <summary>Sends a chat line (or /command) to the server as if typed.</summary>
        void SendChatMessage(string message);
    }

    /// <summary>The client's view of the world.</summary>
    public interface IClientWorldAccessor : IWorldAccessor
    {
        /// <summary>The player of this client.</summary>
        IClientPlayer Player { get; }
        new IClientGameCalendar Calendar { get; }
    }

    /// <summary>The player of this client.</summary>
    public interface IClientPlayer : IPlayer
    {
        /// <summary>Plays a first person hand animation.</summary>
        void TriggerFpAnimation(EnumHandInteract anim);
    }

    /// <summary>The client's calendar (same as the world calendar, with client extras).</summary>
    public interface IClientGameCalendar : IGameCalendar
    {
    }

    public delegate void PlayerEventDelegate(IClientPlayer byPlayer);

    /// <summary>Client events: renderers and client only events, on top of the common events.</summary>
    public interface IClientEventAPI : IEventAPI
    {
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);

        /// <summary>Fired when a player's entity appears in this client's world.</summary>
        event PlayerEventDelegate PlayerEntitySpawn;
        /// <summary>Fired once the world is loaded and the player can play.</summary>
        event Action LevelFinalize;
        /// <summary>Fired after the block textures went into the atlas.</summary>
        event Action BlockTexturesLoaded;
    }

    /// <summary>The client's network: channels, block entity packets and raw client packets.</summary>
    public interface IClientNetworkAPI : INetworkAPI
    {
        new IClientNetworkChannel RegisterChannel(string channelName);
        new IClientNetworkChannel GetChannel(string channelName);
        /// <summary>Sends a packet to the server side block entity at pos (BlockEntity.OnReceivedClientPacket).</summary>
        void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null);
        /// <summary>Sends a raw client packet, e.g. an inventory open/close packet.</summary>
        void SendPacketClient(object packetClient);
    }

    /// <summary>Dialogs and icons.</summary>
    public interface IGuiAPI
    {
        /// <summary>Dialogs currently open, the focused one first.</summary>
        List<GuiDialog> OpenedGuis { get; }
        /// <summary>Every dialog that has been opened once and is known to the client.</summary>
        List<GuiDialog> LoadedGuis { get; }
        IconUtil Icons { get; }

        /// <summary>Adds the dialogs to LoadedGuis.</summary>
        void RegisterDialog(params GuiDialog[] dialogs);
        /// <summary>Adds the dialog to OpenedGuis (and LoadedGuis); called by GuiDialog.TryOpen.</summary>
        void DialogOpened(GuiDialog dialog);
        /// <summary>Removes the dialog from OpenedGuis; called by GuiDialog.TryClose.</summary>
        void DialogClosed(GuiDialog dialog);
        /// <summary>Moves the dialog to the front and gives it the focus.</summary>
        void RequestFocus(GuiDialog dialog);

        /// <summary>Plays a gui sound (not positional).</summary>
        void PlaySound(AssetLocation soundLocation, bool randomizePitch = false, float volume = 1f);
        void PlaySound(string soundName, bool randomizePitch = false, float volume = 1f);
    }

    /// <summary>Draws an icon into a drawing context at x, y with the given size and colour.</summary>
    public delegate void IconRendererDelegate(object ctx, int x, int y, float w, float h, double[] rgba);

    /// <summary>The gui's icon set, with icons added by mods.</summary>
    public class IconUtil
    {
        public Dictionary<string, IconRendererDelegate> CustomIcons = new Dictionary<string, IconRendererDelegate>();

        /// <summary>An icon drawn from an svg asset (the stand-in keeps the asset, drawing is not rebuilt).</summary>
        public IconRendererDelegate SvgIconSource(IAsset asset)
        {
            return (ctx, x, y, w, h, rgba) => { };
        }
    }

    public enum HotkeyType
    {
        GUIOrOtherControls,
        HelpAndOverlays,
        CharacterControls,
        MovementControls,
        CreativeOrSpectatorTool,
        CreativeTool,
        DevTool,
        MouseModifiers,
        MouseControls,
        InventoryHotkeys
    }

    /// <summary>A key with its modifiers, as pressed or as bound to a hotkey.</summary>
    public class KeyCombination
    {
        public int KeyCode;
        public int? SecondKeyCode;
        public bool Ctrl;
        public bool Alt;
        public bool Shift;
        public bool OnKeyUp;

        public KeyCombination Clone()
        {
            return (KeyCombination)MemberwiseClone();
        }

        public override string ToString()
        {
            string s = "";
            if (Ctrl) s += "CTRL + ";
            if (Alt) s += "ALT + ";
            if (Shift) s += "SHIFT + ";
            s += Enum.IsDefined(typeof(GlKeys), KeyCode) ? ((GlKeys)KeyCode).ToString() : KeyCode.ToString();
            if (SecondKeyCode != null) s += " + " + (Enum.IsDefined(typeof(GlKeys), SecondKeyCode.Value) ? ((GlKeys)SecondKeyCode.Value).ToString() : SecondKeyCode.ToString());
            return s;
        }
    }

    /// <summary>A registered hotkey: its code, name, key binding and handler.</summary>
    public class HotKey
    {
        public string Code;
        public string Name;
        public KeyCombination CurrentMapping;
        public KeyCombination DefaultMapping;
        public HotkeyType KeyCombinationType;
        public Func<KeyCombination, bool> Handler;
    }

    /// <summary>Keyboard and mouse state and hotkeys.</summary>
    public interface IInputAPI
    {
        /// <summary>Pressed state by key code (GlKeys).</summary>
        bool[] KeyboardKeyState { get; }
        Dictionary<string, HotKey> HotKeys { get; }

        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        /// <summary>As RegisterHotKey, but the hotkey is asked before the ones already registered.</summary>
        void RegisterHotKeyFirst(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, Func<KeyCombination, bool> handler);
        HotKey GetHotKeyByCode(string toggleKeyCombinationCode);
    }
}
