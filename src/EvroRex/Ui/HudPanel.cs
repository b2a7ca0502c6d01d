// EvroRex's HUD styling: a framed call-to-action panel and its lines.
using Gui.Rendering.Text;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using LHCore.Ui;

namespace EvroRex.Ui;

public static class HudPanel
{
    /// <summary>Frames the content as a panel asking the player to act.</summary>
    public static Widget Action(Widget content) => new Surface(Looks.Selected, content, null, null, 10);

    /// <summary>One line of text cut to the width.</summary>
    public static Widget Line(string text, TextStyle style, float width) => new SizedBox(width, null, W.Txt(text, T.OneLine(style)));

    public static TextStyle Title() => T.Strong(16, Pal.Brass);

    public static TextStyle Note() => T.Caption(13, Pal.ParchmentDim);
}
