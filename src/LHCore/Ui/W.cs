// The core's short builders over the widget library: layouts (W), text styles (T), colours (Pal).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using Vintagestory.API.Common;

namespace LHCore.Ui;

/// <summary>Widget builders; list builders skip null children.</summary>
public static class W
{
    public static Widget Txt(string text, TextStyle style = null) => new Text(text, style ?? T.Body());

    /// <summary>Children left to right, centred vertically.</summary>
    public static Widget Row(float gap, params Widget[] children) => new Flex(Axis.Horizontal, gap, CrossAlign.Center, children);
    /// <summary>Children left to right, aligned to the top.</summary>
    public static Widget RowTop(float gap, params Widget[] children) => new Flex(Axis.Horizontal, gap, CrossAlign.Start, children);
    /// <summary>Children top to bottom, aligned left.</summary>
    public static Widget Col(float gap, params Widget[] children) => new Flex(Axis.Vertical, gap, CrossAlign.Start, children);
    /// <summary>Children top to bottom, centred horizontally.</summary>
    public static Widget ColC(float gap, params Widget[] children) => new Flex(Axis.Vertical, gap, CrossAlign.Center, children);
    /// <summary>Flow layout: left to right, wrapping.</summary>
    public static Widget Wrap(float gap, params Widget[] children) => new Flow(gap, children);
    /// <summary>A single child that wraps to the width it is given.</summary>
    public static Widget Wrap(Widget child) => new Flow(0, new[] { child });

    /// <summary>Fixed size box (spacer without child); null leaves the axis to the child.</summary>
    public static Widget Box(float? width, float? height = null, Widget child = null) => new SizedBox(width, height, child);
    public static Widget Mid(Widget child) => new Center(child);
    public static Widget Pad(float all, Widget child) => new Padding(EdgeInsets.All(all), child);
    public static Widget Pad(EdgeInsets insets, Widget child) => new Padding(insets, child);
    public static Widget Gap(float height) => new SizedBox(null, height);
    public static Widget HGap(float width) => new SizedBox(width, null);

    /// <summary>Small-caps section label.</summary>
    public static Widget Caps(string text, Vector4? color = null)
    {
        var st = T.Caption(12, color ?? Pal.Muted);
        st.SmallCaps = true;
        return new Text((text ?? "").ToUpperInvariant(), st);
    }

    /// <summary>Hover tooltip; a null tip leaves the child as it is.</summary>
    public static Widget Tip(Widget child, string tip) => tip == null ? child : new Tooltip(tip, child);

    /// <summary>Thin horizontal divider.</summary>
    public static Widget Rule(float width) => new SizedBox(width, 1, new Container(new BoxStyle { Color = Pal.Hair }));

    /// <summary>Price tag chip; quiet is the subdued one.</summary>
    public static Widget Tag(string text, bool quiet = false)
        => new Surface(Looks.Chip, new Text(text, T.OneLine(T.Num(13, quiet ? Pal.Muted : Pal.Money))), null, 18, 3);

    /// <summary>Sunken panel around the child.</summary>
    public static Widget Well(Widget child, float pad, float? width = null) => new Surface(Looks.Well, child, width, null, pad);

    /// <summary>Parchment page (book dialogs).</summary>
    public static Widget Page(Widget child, float width, float pad = 18) => new Surface(Looks.Page, child, width, null, pad);

    /// <summary>Live inventory slots, columns per row.</summary>
    public static Widget Grid(List<ItemSlot> slots, int columns, SlotController ctl, Key key = null, float cell = 48)
    {
        columns = Math.Max(1, columns);
        var rows = new List<Widget>();
        for (int i = 0; i < slots.Count; i += columns)
            rows.Add(Row(2, slots.Skip(i).Take(columns).Select(s => (Widget)new ItemSlotView(s, ctl, cell)).ToArray()));
        return new Flex(Axis.Vertical, 2, CrossAlign.Start, rows, key);
    }

    public static Widget Slot(ItemSlot slot, SlotController ctl, Key key = null, float size = 48) => new ItemSlotView(slot, ctl, size, key);
}

/// <summary>Text styles; a null colour takes the style's usual one.</summary>
public static class T
{
    static TextStyle Make(float size, Vector4 color, bool bold = false, bool italic = false)
        => new TextStyle { FontSize = size, Color = color, Bold = bold, Italic = italic };

    public static TextStyle Caption(float size = 13, Vector4? color = null) => Make(size, color ?? Pal.Muted);
    public static TextStyle Body(float size = 15, Vector4? color = null) => Make(size, color ?? Pal.Parchment);
    public static TextStyle Strong(float size = 15, Vector4? color = null) => Make(size, color ?? Pal.Parchment, bold: true);
    public static TextStyle Italic(float size = 14, Vector4? color = null) => Make(size, color ?? Pal.ParchmentDim, italic: true);
    public static TextStyle Label(float size = 13, Vector4? color = null) => Make(size, color ?? Pal.Brass, bold: true);
    public static TextStyle Plate(float size = 15, Vector4? color = null) => Make(size, color ?? Pal.Parchment, bold: true);

    /// <summary>Numbers with even digit widths.</summary>
    public static TextStyle Num(float size = 14, Vector4? color = null)
    {
        var s = Make(size, color ?? Pal.Parchment);
        s.Tabular = true;
        return s;
    }

    /// <summary>One line, cut with an ellipsis.</summary>
    public static TextStyle OneLine(TextStyle style)
    {
        var s = (style ?? Body()).Copy();
        s.SingleLine = true;
        return s;
    }

    public static TextStyle Right(TextStyle style)
    {
        var s = (style ?? Body()).Copy();
        s.Align = TextAlign.Right;
        return s;
    }
}

/// <summary>Colours of the dark leather and brass theme; Light holds inks for parchment backgrounds.</summary>
public static class Pal
{
    public static readonly Vector4 Parchment = Rgb(0.93f, 0.87f, 0.74f);
    public static readonly Vector4 ParchmentDim = Rgb(0.78f, 0.72f, 0.61f);
    public static readonly Vector4 Muted = Rgb(0.60f, 0.55f, 0.47f);
    public static readonly Vector4 Brass = Rgb(0.85f, 0.68f, 0.36f);
    public static readonly Vector4 BrassDeep = Rgb(0.58f, 0.43f, 0.20f);
    public static readonly Vector4 Danger = Rgb(0.86f, 0.32f, 0.26f);
    public static readonly Vector4 Good = Rgb(0.47f, 0.76f, 0.42f);
    public static readonly Vector4 Accent = Rgb(0.92f, 0.74f, 0.32f);
    public static readonly Vector4 Hair = Rgb(0.45f, 0.38f, 0.30f);
    public static readonly Vector4 Ink = Rgb(0.08f, 0.06f, 0.05f);
    public static readonly Vector4 WellDark = Rgb(0.12f, 0.10f, 0.08f);
    public static readonly Vector4 Money = Rgb(0.96f, 0.81f, 0.42f);

    public static class Light
    {
        public static readonly Vector4 Parchment = Rgb(0.20f, 0.15f, 0.10f);
        public static readonly Vector4 Muted = Rgb(0.42f, 0.35f, 0.27f);
        public static readonly Vector4 Danger = Rgb(0.62f, 0.16f, 0.10f);
        public static readonly Vector4 Good = Rgb(0.20f, 0.45f, 0.16f);
        public static readonly Vector4 Accent = Rgb(0.56f, 0.36f, 0.10f);
    }

    static Vector4 Rgb(float r, float g, float b) => new Vector4(r, g, b, 1f);

    /// <summary>The same colour with the given alpha.</summary>
    public static Vector4 A(Vector4 c, float alpha) => new Vector4(c.X, c.Y, c.Z, alpha);

    /// <summary>"rrggbb" or "rrggbbaa", with or without '#'.</summary>
    public static Vector4 Hex(string hex)
    {
        var h = (hex ?? "").Trim().TrimStart('#');
        float Part(int i) => i + 2 <= h.Length && int.TryParse(h.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) ? v / 255f : 1f;
        return new Vector4(Part(0), Part(2), Part(4), h.Length >= 8 ? Part(6) : 1f);
    }
}

public static class WidgetExt
{
    /// <summary>Puts the widget into a box of that size (null height follows the widget).</summary>
    public static Widget SizedBox(this Widget w, float width, float? height = null) => new Gui.Widgets.Layout.SizedBox(width, height, w);
}
