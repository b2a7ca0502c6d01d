// The core's smaller parts: titled sections and their tokens, icon images, and the game economy settings.
using System;
using System.Collections.Generic;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;

namespace LHCore.Ui;

/// <summary>A titled section: title line with a header row beside it, then the other parts one below another.</summary>
public class LhSection : StatelessWidget
{
    public readonly string Title;
    public readonly Vector4 Tint;
    public readonly Widget Badge, Header, Names, Hints, Body;
    public readonly float Gap;

    public LhSection(string title, Vector4 tint, Widget badge, Widget header, Widget names, Widget hints, Widget body, float gap, Key key = null) : base(key)
    {
        Title = title; Tint = tint; Badge = badge; Header = header; Names = names; Hints = hints; Body = body; Gap = gap;
    }

    public override Widget Build()
        => W.Col(Gap,
            W.Row(Gap, Badge, new Text(Title ?? "", T.Strong(15, Tint)), Header),
            Names, Hints, Body);

    public override string Describe() => "LhSection \"" + Title + "\"";
}

public static class LhPalette
{
    public static readonly Vector4 Parch = Pal.Parchment;
}

public static class LhTextStyles
{
    /// <summary>Small grey text for meta information.</summary>
    public static TextStyle Meta(float size) => T.Caption(size, Pal.Muted);
}

public static class LhGap
{
    public const float S = 6f;
}

/// <summary>The core's icon textures by name.</summary>
public static class Kit
{
    public static string Tex(string icon) => "lhcore:icons/" + icon;
}

/// <summary>A texture drawn at a fixed size in one tint (pixel art kept sharp when asked).</summary>
public class PixelImage : Widget
{
    public readonly string Texture;
    public readonly float Width, Height;
    public readonly Vector4 Tint;
    public readonly bool Sharp;

    public PixelImage(string texture, float width, float height, Vector4 tint, bool sharp = false, Key key = null) : base(key)
    {
        Texture = texture; Width = width; Height = height; Tint = tint; Sharp = sharp;
    }

    public override WidgetSize Measure(IReadOnlyList<WidgetSize> children) => new WidgetSize(Width, Height);
    public override string Describe() => "PixelImage " + Texture;
}

/// <summary>Settings of the game economy.</summary>
public static class LHConfig
{
    public static readonly GameSettings Game = new GameSettings();

    public class GameSettings
    {
        /// <summary>Share of a crown order's price the crown sells the goods for again.</summary>
        public double OrderSaleFactor = 1.0;

        public long OrderSaleScale(long price) => (long)Math.Round(price * OrderSaleFactor);
    }
}
