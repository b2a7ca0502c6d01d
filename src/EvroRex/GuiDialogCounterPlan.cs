/*
 * Builds a client window where the player plans a market counter and sends the finished plan to
 * the server. Each change to the layout or position fires the shared Poke, which makes Live
 * rebuild View. View normalizes the layout and calls Highlight, which works out the facing side,
 * the base block and whether the counter fits, then tints the covered cells and refreshes a 3D
 * preview. The same fit result enables the place buttons and colours the hint text. Place sends
 * the layout JSON, base position and side on the "lhtorg" channel and keeps a copy of the layout
 * for the next window that opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using LHCore.Ui;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using LorriVel.Decor;

namespace EvroRex;

/// <summary>Counter planning dialog: layout, scheme and placement preview.</summary>
public class GuiDialogCounterPlan : LhDialog
{
    /// <summary>
    /// Shared by all instances: the layout from the last placement, used as the starting layout the
    /// next time a window opens.
    /// </summary>
    private static CounterLayout? last;
    private readonly CounterLayout L;
    /// <summary>
    /// at is the block the player targeted; basePos is recomputed from it by Highlight and is the
    /// position Place sends.
    /// </summary>
    private BlockPos at, basePos;
    private int offRow, offDepth, offY;
    /// <summary>
    /// sideOver is a side the player picked with the rotate button; while it is null, side follows
    /// StallPlanner.AutoSide.
    /// </summary>
    private string? sideOver;
    private string side = "";
    private readonly Poke poke = new Poke();
    private StallPreviewRenderer? preview;
    private const int HlSlot = 0x1269;

    private const float LeftW = 430, RightW = 360, FullW = LeftW + RightW + 16, SchemeW = 420;

    public override string DialogCode => "lhcounter-plan";
    protected override string Title => Lang.Get("evrorex:counterplan-title");

    /// <summary>
    /// Only one planner stays open: if one is already open it is pointed at the new block and its
    /// offsets are zeroed, but a manual side is kept. The opened list is copied with ToArray before
    /// the loop.
    /// </summary>
    public static void Open(ICoreClientAPI capi, BlockPos at)
    {
        foreach (var db in capi.Gui.OpenedGuis.ToArray())
            if (db is GuiDialogCounterPlan c && c.IsOpened())
            {
                c.at = at.Copy();
                c.offRow = c.offDepth = c.offY = 0;
                Sfx.Press();
                c.poke.Fire();
                return;
            }
        new GuiDialogCounterPlan(capi, at).TryOpen();
    }

    private GuiDialogCounterPlan(ICoreClientAPI capi, BlockPos at) : base(capi)
    {
        this.at = at.Copy();
        basePos = at.Copy();
        // A JSON round trip gives this window its own copy, so edits here do not change the saved
        // layout until Place stores a new one.
        L = last != null
            ? CounterLayout.FromJson(last.ToJson())
            : new CounterLayout { Sign = true }.Normalize();
    }

    /// <summary>
    /// Places the window 24 px from the left edge and centres it vertically, but never less than 10
    /// px from the top.
    /// </summary>
    protected override Vector2? FirstPos(Vector2 screen, Vector2 size)
        => new(24, Math.Max(10, (screen.Y - size.Y) / 2));

    /// <summary>
    /// Each cleanup step has its own try, so a failing preview dispose cannot keep the highlight
    /// from being cleared or base.OnGuiClosed from running.
    /// </summary>
    public override void OnGuiClosed()
    {
        try
        {
            preview?.Dispose();
            preview = null;
        }
        catch (Exception) { }
        try
        {
            // Empty lists in the same slot remove the cell tint that Highlight set.
            capi.World.HighlightBlocks(capi.World.Player, HlSlot, new List<BlockPos>(), new List<int>());
        }
        catch (Exception) { }
        base.OnGuiClosed();
    }

    /// <summary>
    /// Offsets are clamped after each step, for example offRow 8 plus 1 stays 8. The ranges are ±8
    /// along the row, ±6 in depth and ±4 vertically.
    /// </summary>
    private void Move(int dRow, int dDepth, int dY, int dRot)
    {
        // The all-zero call is the reset button: it clears the offsets and the manual side, and
        // the clamps below then add nothing.
        if (dRow == 0 && dDepth == 0 && dY == 0 && dRot == 0)
        {
            offRow = offDepth = offY = 0;
            sideOver = null;
        }
        offRow = Math.Clamp(offRow + dRow, -8, 8);
        offDepth = Math.Clamp(offDepth + dDepth, -6, 6);
        offY = Math.Clamp(offY + dY, -4, 4);
        if (dRot != 0)
        {
            // Rotation steps through SideOrder from the current side. For "east" (index 1) and
            // dRot 1, (1+1+4)%4 = 2 gives "south". An unknown or empty side counts as index 0,
            // which is north.
            int i = Math.Max(0, Array.IndexOf(SideOrder, sideOver ?? side));
            sideOver = SideOrder[(i + dRot + 4) % 4];
        }
        Sfx.Press();
        poke.Fire();
    }

    /// <summary>
    /// Returns whether the counter fits at the computed spot. It returns true when there is no
    /// player entity or when an exception is thrown, and false when no block exists for this width
    /// and side.
    /// </summary>
    private bool Highlight()
    {
        try
        {
            var me = capi.World.Player?.Entity;
            if (me == null) return true;
            side = sideOver ?? StallPlanner.AutoSide(me.Pos.XYZ, at);
            var block = CounterPlanner.BlockFor(capi.World, L.Width, side);
            if (block == null) return false;
            float yaw = LorraViaSystem.RotYOf(block);
            // The counter is centred on the target, then shifted by the row and depth offsets
            // along the block's yaw and lifted by offY.
            basePos = StallPlanner.FrontLeft(at, L.Width, yaw, "center");
            if (offRow != 0 || offDepth != 0) basePos = BEBigStall.CellPos(basePos, offRow, yaw, offDepth);
            if (offY != 0) basePos = basePos.UpCopy(offY);
            bool ok = block.Fits(capi.World, basePos, L.Height, out _);
            // Green, almost clear tint for a valid spot; stronger red for an invalid one. Every
            // cell gets the same colour.
            int good = ColorUtil.ColorFromRgba(90, 200, 110, 45), bad = ColorUtil.ColorFromRgba(235, 60, 45, 120);
            var cells = block.Cells(basePos, L.Height).ToList();
            capi.World.HighlightBlocks(capi.World.Player, HlSlot, cells, cells.Select(_ => ok ? good : bad).ToList());

            try
            {
                preview ??= new StallPreviewRenderer(capi);
                // The snapshot fixes the layout for the mesh builder, so later edits to L cannot
                // change a mesh built for this key. The key joins the block code and the layout
                // JSON.
                var snap = CounterLayout.FromJson(L.ToJson());
                preview.Set("counter|" + block.Code + "|" + snap.ToJson(),
                    () => BECounter.FrameMesh(capi, block, snap, capi.World.Player?.PlayerName), basePos, ok);
            }
            catch (Exception e) { capi.Logger.Warning("[evrorex] предпросмотр прилавка: {0}", e.Message); }
            return ok;
        }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// The index is read once when the widget is built. That works because every change fires poke
    /// and rebuilds the view. With three entries and i = 0, the previous button wraps to (0+3-1)%3
    /// = 2.
    /// </summary>
    private Stepper Cycle(string[] all, Func<string> get, Action<string> set, string prefix, float w = 220f)
    {
        int i = Math.Max(0, Array.IndexOf(all, get()));
        return new Stepper(Lang.Get(prefix + all[i]),
            () => { set(all[(i + all.Length - 1) % all.Length]); Sfx.Press(); poke.Fire(); },
            () => { set(all[(i + 1) % all.Length]); Sfx.Press(); poke.Fire(); }, w);
    }

    private static Widget Labeled(string key, Widget w, string? hint = null)
        => W.Row(10, W.Box(142, child: W.Tip(W.Caps(Lang.Get(key)), hint)), w);

    private Widget MoveBtn(string label, string hintKey, int dRow, int dDepth, int dY, int dRot,
        float w = 96, float font = 15)
        => new Plate(label, () => Move(dRow, dDepth, dY, dRot), hint: Lang.Get("evrorex:" + hintKey),
                     width: w, height: 32, fontSize: font);

    /// <summary>Палитра цветами материала: группы по <paramref name="perRow"/> в строке.</summary>
    private Widget Swatches(string[] all, Dictionary<string, string> hex, Func<string> get,
        Action<string> set, string langPrefix, int perRow = 10)
    {
        var rows = new List<Widget>();
        var cur = new List<Widget>();
        foreach (string v in all)
        {
            string vv = v;
            bool on = get() == v;
            var cell = new Surface(new Look
            {
                Fill = Pal.Hex(hex.TryGetValue(v, out string? c) ? c : "808080"),
                Radius = 2, Border = on ? Pal.Accent : Pal.Hair, BorderW = on ? 2.5f : 1,
            }, null, 22, 22);
            cur.Add(GuiDialogStallOwner.Clickable(cell, 22, 22,
                () => { set(vv); Sfx.Press(); poke.Fire(); }, Lang.Get(langPrefix + v)));
            // Cells wrap every perRow entries. The 20 rocks at 8 per row give rows of 8, 8 and 4
            // in a column, and a single row is returned without a column around it.
            if (cur.Count == perRow)
            {
                rows.Add(W.Row(4, cur.ToArray()));
                cur = new List<Widget>();
            }
        }
        if (cur.Count > 0) rows.Add(W.Row(4, cur.ToArray()));
        return rows.Count == 1 ? rows[0] : W.Col(4, rows.ToArray());
    }

    /// <summary>
    /// Shows the 1-based slot number, with a smaller font when the tile is narrower than 50.
    /// </summary>
    private static Widget EmptyTile(int c, float w, float h)
        => new Surface(StallScheme.PlaceLook,
            W.Mid(W.Txt((c + 1).ToString(), T.OneLine(T.Caption(w >= 50 ? 15 : 13, Pal.ParchmentDim)))),
            w, h);

    protected override Widget Body() => new Live(View, 400, poke);

    private Widget View()
    {
        // The layout is normalized first, so every control below and Highlight see values that are
        // consistent.
        L.Normalize();
        bool ok = Highlight();

        // Counter width is kept between 1 and 8 and the layout is normalized after each step.
        var width = new Stepper(StallLayout.WidthText(L.Width),
            () => { L.Width = Math.Max(1, L.Width - 1); L.Normalize(); Sfx.Press(); poke.Fire(); },
            () => { L.Width = Math.Min(8, L.Width + 1); L.Normalize(); Sfx.Press(); poke.Fire(); });

        Widget Bar() => new SizedBox(2, 68, new Container(new() { Color = Pal.A(Pal.Brass, 0.7f) }));
        var move = new Surface(Looks.Well, W.Pad(10, W.Box(410, 68, W.Mid(
            W.Row(14,
                W.ColC(4, MoveBtn("↑", "stallplan-move-up-hint", 0, 0, 1, 0, 44, 18),
                    W.Row(4, MoveBtn("←", "stallplan-move-left", -1, 0, 0, 0, 44, 18),
                        MoveBtn("↓", "stallplan-move-down-hint", 0, 0, -1, 0, 44, 18),
                        MoveBtn("→", "stallplan-move-right", 1, 0, 0, 0, 44, 18))),
                Bar(),
                W.Col(4, MoveBtn(Lang.Get("evrorex:stallplan-move-near"), "stallplan-move-near-hint", 0, 1, 0, 0),
                    MoveBtn(Lang.Get("evrorex:stallplan-move-far"), "stallplan-move-far-hint", 0, -1, 0, 0)),
                Bar(),
                W.Col(4, MoveBtn(Lang.Get("evrorex:stallplan-move-rot"), "stallplan-move-rot-hint", 0, 0, 0, 1),
                    MoveBtn(Lang.Get("evrorex:stallplan-move-reset"), "stallplan-move-reset-hint", 0, 0, 0, 0)))))),
            width: LeftW);

        var left = W.Col(10,
            Labeled("evrorex:counterplan-width", width),
            W.Rule(LeftW),
            W.Tip(W.Caps(Lang.Get("evrorex:stallplan-layout")),
                Lang.Get("evrorex:counterplan-scheme-hint")),
            new Surface(Looks.Well, W.Pad(10, CounterScheme.Build(L, 400, EmptyTile, big: true)), SchemeW),
            W.Caps(Lang.Get("evrorex:stallplan-move")),
            move);

        var look = new List<Widget>
        {
            W.Caps(Lang.Get("evrorex:stallplan-look")),
            Labeled("evrorex:counterplan-wood", Swatches(StallLayout.Woods, WoodHex, () => L.Wood, v => L.Wood = v, "evrorex:wood-", 10)),
            Labeled("evrorex:counterplan-canopy", Cycle(CounterLayout.Canopies, () => L.Canopy, v => L.Canopy = v, "evrorex:canopy-", 200f)),
        };
        // The canopy colours are shown only when the layout has a canopy, and the rock and trim
        // swatches only for the "stone" stand.
        if (L.HasCanopy)
        {
            look.Add(Labeled("evrorex:counterplan-color", Swatches(StallLayout.Colors, ClothHex, () => L.Color, v => L.Color = v, "evrorex:color-", 10)));
            look.Add(Labeled("evrorex:counterplan-color2", Swatches(StallLayout.Colors, ClothHex, () => L.Color2, v => L.Color2 = v, "evrorex:color-", 10)));
        }
        look.Add(Labeled("evrorex:counterplan-ends", Cycle(CounterLayout.EndStyles, () => L.Ends, v => L.Ends = v, "evrorex:ctrends-", 200f)));
        // Only this setter normalizes right after changing, because the stand decides which of the
        // rows below are shown.
        look.Add(Labeled("evrorex:counterplan-stand",
            Cycle(CounterLayout.Stands, () => L.Stand, v => { L.Stand = v; L.Normalize(); }, "evrorex:ctrstand-", 200f),
            Lang.Get("evrorex:counterplan-legs-hint")));
        if (L.Stand == "stone")
        {
            look.Add(Labeled("evrorex:counterplan-rock", Swatches(CounterLayout.Rocks, RockHex, () => L.Rock, v => L.Rock = v, "game:rock-", 8)));
            look.Add(Labeled("evrorex:counterplan-trim", Swatches(CounterLayout.Rocks, RockHex, () => L.Trim, v => L.Trim = v, "game:rock-", 8)));
        }
        if (L.Trestle)
            look.Add(Labeled("evrorex:counterplan-under", Cycle(CounterLayout.Unders, () => L.Under, v => L.Under = v, "evrorex:ctrunder-", 200f)));
        // Both stepper arrows toggle the same flag.
        void FlipSign() { L.Sign = !L.Sign; Sfx.Press(); poke.Fire(); }
        look.Add(Labeled("evrorex:stallplan-sign",
            new Stepper(Lang.Get(L.Sign ? "evrorex:yes" : "evrorex:no"), FlipSign, FlipSign),
            Lang.Get("evrorex:counterplan-sign-hint")));
        look.Add(W.Rule(RightW));
        look.Add(W.Tip(new SizedBox(RightW, null,
                W.Txt(Lang.Get("evrorex:counterplan-hint-short"),
                    T.Caption(14, ok ? Pal.Muted : Pal.Danger))),
            Lang.Get("evrorex:counterplan-hint")));
        var right = W.Col(10, look.ToArray());

        var est = new List<Widget> { W.Caps(Lang.Get("evrorex:stallplan-estimate")) };
        // The build stages come from the layout. Strikes are summed over all stages and each
        // material is added to a total in the order it first appears. Stage 1 plank×4 and stage 2
        // plank×2 plus nails×6 give plank×6, nails×6.
        var need = L.CarcassStages();
        var total = new List<(string, int)>();
        var sb = new StringBuilder();
        int all = 0;
        for (int i = 0; i < need.Count; i++)
        {
            var st = need[i];
            all += st.Strikes;
            var lb = new StringBuilder();
            foreach (var m in st.Materials)
            {
                if (lb.Length > 0) lb.Append(", ");
                lb.Append(Lang.Get(m.Name)).Append(" ×").Append(m.Qty);
                int k = total.FindIndex(x => x.Item1 == m.Name);
                if (k < 0) total.Add((m.Name, m.Qty));
                else total[k] = (m.Name, total[k].Item2 + m.Qty);
            }
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(i + 1).Append(". ").Append(Lang.Get(st.Name)).Append(" — ")
              .Append(Lang.Get("evrorex:bigstall-site-tool-" + st.Tool))
              .Append(", ").Append(Lang.Get("evrorex:stallplan-strikes", st.Strikes)).Append(": ").Append(lb);
        }
        // The estimate block appears only when there is at least one stage. Its text shows the
        // totals, and its tooltip lists the stages one per line, followed by a note.
        if (need.Count > 0)
        {
            var tb = new StringBuilder();
            foreach (var t in total)
            {
                if (tb.Length > 0) tb.Append(", ");
                tb.Append(Lang.Get(t.Item1)).Append(" ×").Append(t.Item2);
            }
            sb.Append("\n\n").Append(Lang.Get("evrorex:counterplan-cells-later"));
            est.Add(W.Tip(new SizedBox(FullW, null, W.Col(2,
                W.Txt(tb.ToString(), T.Body()),
                W.Txt(Lang.Get("evrorex:stallplan-est-sum", need.Count, all) +
                      " " + Lang.Get("evrorex:counterplan-cells-later-short"), T.Caption()))),
                sb.ToString()));
        }

        var ply = capi.World.Player;
        // The instant place button exists only in creative mode. Null entries in the row are
        // allowed for buttons and notes that are not shown.
        bool instant = ply?.WorldData?.CurrentGameMode == EnumGameMode.Creative;
        var buttons = W.Row(12,
            new Plate(Lang.Get("evrorex:stallplan-place"), () => Place(false),
                ok, Lang.Get("evrorex:stallplan-place-bad"), null, 160, 34, 15, ok),
            instant ? new Plate(Lang.Get("evrorex:stallplan-place-instant"), () => Place(true),
                ok, Lang.Get("evrorex:stallplan-place-bad"), null, 170, 34) : null,
            new Plate(Lang.Get("evrorex:stallplan-cancel"), () => { Sfx.Press(); TryClose(); }, width: 110, height: 34),
            ok ? null : new SizedBox(FullW - (instant ? 482 : 300), null,
                W.Txt(Lang.Get("evrorex:stallplan-place-bad"), T.Body(15, Pal.Danger))));

        return W.Col(10,
            W.RowTop(16, W.Box(LeftW, null, left), W.Box(RightW, null, right)),
            W.Rule(FullW),
            W.Col(6, est.ToArray()),
            W.Rule(FullW),
            buttons);
    }

    /// <summary>
    /// Highlight runs again before sending, so basePos and side match the current layout and
    /// offsets. The layout is then saved to last for the next window.
    /// </summary>
    private void Place(bool instant)
    {
        L.Normalize();
        Highlight();
        last = CounterLayout.FromJson(L.ToJson());
        capi.Network.GetChannel("lhtorg").SendPacket(new CounterPlanPacket
        {
            Layout = L.ToJson(), X = basePos.X, Y = basePos.Y, Z = basePos.Z, Side = side, Instant = instant,
        });
        Sfx.Commit();
        TryClose();
    }

    /// <summary>
    /// Clockwise order used by the rotate button.
    /// </summary>
    private static readonly string[] SideOrder = { "north", "east", "south", "west" };

    /// <summary>
    /// Swatch colours as RGB hex for each wood, cloth and rock option.
    /// </summary>
    private static readonly Dictionary<string, string> WoodHex = new()
    {
        ["oak"] = "a07a4a", ["birch"] = "d8c08e", ["pine"] = "b98a55", ["larch"] = "9c6a45",
        ["walnut"] = "5e4130", ["ebony"] = "2d2420", ["purpleheart"] = "6b2f3a", ["aged"] = "7a6a58",
    };
    private static readonly Dictionary<string, string> ClothHex = new()
    {
        ["white"] = "e9dcc4", ["red"] = "b8452f", ["blue"] = "2f4f7a", ["green"] = "3f6b3a",
        ["ochre"] = "c99a3a", ["purple"] = "5b3a6b", ["brown"] = "6a4a32", ["black"] = "2a2420",
    };
    private static readonly Dictionary<string, string> RockHex = new()
    {
        ["limestone"] = "c9c1ad", ["whitemarble"] = "e6e2da", ["greenmarble"] = "5f7a62", ["redmarble"] = "9a5a4c",
        ["sandstone"] = "c9a77a", ["travertine"] = "d6c9a8", ["chalk"] = "ece8de", ["claystone"] = "a2765a",
        ["conglomerate"] = "8f7d68", ["granite"] = "8e8580", ["andesite"] = "6f6b68", ["basalt"] = "3e3c3c",
        ["bauxite"] = "9b5a3c", ["chert"] = "a59a88", ["kimberlite"] = "4f5a52", ["peridotite"] = "5c6b4c",
        ["phyllite"] = "6c6f72", ["shale"] = "5b5650", ["slate"] = "4a5058", ["suevite"] = "7d7670",
    };
}
