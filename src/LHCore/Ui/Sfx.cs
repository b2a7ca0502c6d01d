// The core's UI sounds, played on the client that started last.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LHCore.Ui;

public static class Sfx
{
    /// <summary>Set by LHCoreSystem when the client starts; without it the sounds are silent.</summary>
    internal static ICoreClientAPI Capi;

    public static void Press() => Play("game:sounds/menubutton_press");
    public static void Toggle() => Play("game:sounds/toggleswitch");
    public static void Commit() => Play("game:sounds/effect/latch");
    public static void Deny() => Play("game:sounds/block/woodcreak_4", 0.6f);
    public static void Page() => Play("game:sounds/block/cloth");
    public static void Write() => Play("game:sounds/effect/writing");
    public static void Coin() => Play("game:sounds/player/coin*");
    public static void Tab() => Play("game:sounds/block/cloth", 0.7f);

    /// <summary>Plays a gui sound; a path ending in * lets the sound system pick one of the numbered variants.</summary>
    public static void Play(string path, float volume = 1f, float pitch = 1f, float pitchJitter = 0f)
    {
        if (Capi?.Gui == null || string.IsNullOrEmpty(path)) return;
        Capi.Gui.PlaySound(new AssetLocation(path), pitchJitter > 0, volume);
    }
}
