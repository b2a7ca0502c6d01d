/*
 * Builds the market stall planning card from a shared StallLayout: a left column with the type,
 * width, slot picture and pose pad, a right column with the look and decoration options, an
 * estimate of materials and work stages, and a row of action buttons. Every control writes
 * straight into the layout, then plays Sfx.Press and calls poke.Fire. Controls read the layout
 * only when Build runs, so the card shows the layout as it stood at the last Build. Build always
 * calls L.Normalize before reading anything.
 */
using System;
using System.Collections.Generic;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using LHCore.Ui;
using Vintagestory.API.Config;
using static LHCore.Ui.W;
using Key = Gui.Widgets.Framework.Key;

namespace EvroRex;

/// <summary>
/// The stall plan card as a VIEW. The dialog holds the layout and anchor; this builds the
/// editor+estimate card shown while placing, and reports edits through callbacks.
/// </summary>
public class StallPlanView
{
    /// <summary>
    /// The layout is shared with the caller, who also reads it; every edit on the card changes this
    /// object in place.
    /// </summary>
    private readonly StallLayout L;
    private readonly string anchor;
    private readonly Poke poke;
    private readonly Action<string> setAnchor;
    private readonly Func<bool> highlight;
    private readonly Action place, cancel;
    private readonly Action? placeNow;
    private readonly Action<int, int, int, int>? move; // dRow, dDepth, dY, dRot rotate steps
    /// <summary>
    /// When packed, the type, width and every look option are replaced by fixed text, and the
    /// estimate lists no stages.
    /// </summary>
    private readonly bool packed;
    static readonly string[] Anchors = { "center", "left", "right" };
    /// <summary>
    /// Display colours for the wood and cloth swatches as hex strings without a leading '#'. A name
    /// missing here is drawn grey by Swatches.
    /// </summary>
    static readonly Dictionary<string, string> WoodHex = new()
    {
        ["oak"] = "a07a4a", ["birch"] = "d8c08e", ["pine"] = "b98a55", ["larch"] = "9c6a45",
        ["walnut"] = "5e4130", ["ebony"] = "2d2420", ["purpleheart"] = "6b2f3a", ["aged"] = "7a6a58",
    };
    static readonly Dictionary<string, string> ClothHex = new()
    {
        ["white"] = "e9dcc4", ["red"] = "b8452f", ["blue"] = "2f4f7a", ["green"] = "3f6b3a",
        ["ochre"] = "c99a3a", ["purple"] = "5b3a6b", ["brown"] = "6a4a32", ["black"] = "2a2420",
    };
    /// <summary>
    /// Null callbacks become no-ops, and a null highlight counts as placeable. placeNow and move
    /// stay null on purpose, because Build leaves out the instant-place button, the pose pad and
    /// its caption when they are null.
    /// </summary>
    public StallPlanView(StallLayout l, string anchor, Poke poke, Action<string>? setAnchor,
        Func<bool>? highlight, Action? place, Action? cancel, Action? placeNow = null,
        Action<int, int, int, int>? move = null, bool packed = false)
    {
        this.packed = packed;
        L = l; this.anchor = anchor; this.poke = poke ?? new();
        this.setAnchor = setAnchor ?? (_ => { });
        this.highlight = highlight ?? (() => true);
        this.place = place ?? (() => { });
        this.cancel = cancel ?? (() => { });
        this.placeNow = placeNow;
        this.move = move;
    }

    /// <summary>
    /// FullW is LeftW + RightW plus the 16-pixel gap used by the top RowTop (430 + 380 + 16 = 826).
    /// </summary>
    const float LeftW = 430f, RightW = 380f, FullW = 826f, SchemeW = 420f;

    /// <summary>
    /// A value not found in the list maps to index 0, so an unknown current value shows as the
    /// first option.
    /// </summary>
    static int Idx(string[] all, string v) { return Math.Max(0, Array.IndexOf(all, v)); }
    /// One option of a list as a stepper that cycles through it.
    Stepper Cycle(string[] all, Func<string> get, Action<string> set, string langPrefix, float width = 220f)
    {
        // The index is taken once, when the stepper is built, and both arrows step from it with
        // wraparound. With three options and i = 0, back gives (0 + 3 - 1) % 3 = 2 and forward
        // gives 1. Pressing twice without a new Build sets the same value twice.
        int i = Idx(all, get());
        return new Stepper(Lang.Get(langPrefix + all[i]),
            () => { set(all[(i + all.Length - 1) % all.Length]); Sfx.Press(); poke.Fire(); },
            () => { set(all[(i + 1) % all.Length]); Sfx.Press(); poke.Fire(); }, width);
    }
    Gui.Widgets.Framework.Widget Labeled(string key, Gui.Widgets.Framework.Widget w) =>
        Row(10f, Box(142f, null, Caps(Lang.Get(key))), w);
    /// Swatches in one row; the chosen one gets the accent border. A swatch with no colour
    /// known falls back to grey.
    Gui.Widgets.Framework.Widget Swatches(string[] all, Dictionary<string, string> hex,
        Func<string> get, Action<string> set, string langPrefix)
    {
        var row = new List<Gui.Widgets.Framework.Widget>();
        foreach (var c in all)
        {
            // The current value is read once per swatch, and exactly one swatch gets the thick
            // accent border when the value is in the list.
            var cc = c; bool on = get() == c;
            var sw = new Surface(new Look { Fill = Pal.Hex(hex.TryGetValue(c, out var h) ? h : "808080"),
                Radius = 2f, Border = on ? Pal.Accent : Pal.Hair, BorderW = on ? 2.5f : 1f }, null, 22f, 22f);
            row.Add(GuiDialogStallOwner.Clickable(sw, 22f, 22f, () => { set(cc); Sfx.Press(); poke.Fire(); },
                Lang.Get(langPrefix + c)));
        }
        return Row(4f, row.ToArray());
    }
    /// One nudge button. `label` is the button face; `hintKey` is the lang key shown when
    /// the button is hovered.
    Gui.Widgets.Framework.Widget MoveBtn(string label, string hintKey, int dRow, int dDepth, int dY, int dRot,
        float w = 96f, float font = 15f) =>
        new Plate(label, () => move?.Invoke(dRow, dDepth, dY, dRot),
            hint: Lang.Get("evrorex:" + hintKey), width: w, height: 32f, fontSize: font);
    /// <summary>
    /// One plate per stall type. Choosing a type calls L.Normalize straight away, so fields that do
    /// not suit the new type are brought into line before the next Build reads them.
    /// </summary>
    Gui.Widgets.Framework.Widget TypeChoice()
    {
        var row = new List<Gui.Widgets.Framework.Widget>();
        foreach (var tp in StallLayout.Types)
        {
            var t = tp;
            bool cur = L.Type == t;
            // The current type's plate gets the cur flag and the inverse flag !cur, unlike the
            // other plates.
            row.Add(Tip(new Plate(Lang.Get("evrorex:type-" + t), () => { L.Type = t; L.Normalize(); Sfx.Press(); poke.Fire(); },
                true, null, null, TpW, 34f, 15f, cur, null, !cur),
                Lang.Get("evrorex:type-" + t + "-hint")));
        }
        return Row(6f, row.ToArray());
    }
    /// <summary>
    /// The tile font drops from 13 to 11 when a tile is narrower than 58 pixels, so the caption
    /// still fits on one line.
    /// </summary>
    const float TpW = 138f;
    /// A placeholder tile for an empty slot: a shelf on a standard stall's back row, else a counter.
    Gui.Widgets.Framework.Widget EmptyTile(string slot, float w, float h) =>
        new Surface(StallScheme.PlaceLook,
            Mid(Txt(Lang.Get(slot.Length > 0 && slot[0] == 'b' && L.Type == "standard"
                ? "evrorex:stallplan-scheme-shelf" : "evrorex:stallplan-scheme-counter"),
                T.OneLine(T.Caption(w >= 58f ? 13f : 11f, Pal.ParchmentDim)))),
            w, h);

    public Gui.Widgets.Framework.Widget Build()
    {
        // Normalizing first means every stepper, swatch and condition below reads a consistent
        // layout.
        L.Normalize();
        // highlight is called only once per Build. Its answer decides whether the red "can't place
        // here" line appears in the status box.
        bool placable = highlight();
        bool well = L.Type == "well";
        // Width is clamped to 3..8 for a well and 2..8 for the other types. For example, a well at
        // width 3 stays at 3 when the player presses minus.
        var width = new Stepper(StallLayout.WidthText(L.Width),
            () => { L.Width = Math.Max(well ? 3 : 2, L.Width - 1); Sfx.Press(); poke.Fire(); },
            () => { L.Width = Math.Min(8, L.Width + 1); Sfx.Press(); poke.Fire(); }, 200f);
        // A thin vertical bar between the bands of the pose pad.
        Gui.Widgets.Framework.Widget Bar() => new SizedBox(2f, 68f,
            new Container(new BoxStyle { Color = Pal.A(Pal.Brass, 0.7f) }));
        // An arrowpad plus two labelled bands (near/far, rotate/reset), all centred so the pad
        // reads as one object.
        Gui.Widgets.Framework.Widget? pose = move == null ? null : new Surface(Looks.Well, Pad(10f,
                Box(410f, 68f, Mid(Row(14f,
                    ColC(4f,
                        MoveBtn("↑", "stallplan-move-up-hint", 0, 0, 1, 0, 44f, 18f),
                        Row(4f, MoveBtn("←", "stallplan-move-left", -1, 0, 0, 0, 44f, 18f),
                               MoveBtn("↓", "stallplan-move-down-hint", 0, 0, -1, 0, 44f, 18f),
                               MoveBtn("→", "stallplan-move-right", 1, 0, 0, 0, 44f, 18f))),
                    Bar(),
                    Col(4f, MoveBtn(Lang.Get("evrorex:stallplan-move-near"), "stallplan-move-near-hint", 0, 1, 0, 0),
                        MoveBtn(Lang.Get("evrorex:stallplan-move-far"), "stallplan-move-far-hint", 0, -1, 0, 0)),
                    Bar(),
                    Col(4f, MoveBtn(Lang.Get("evrorex:stallplan-move-rot"), "stallplan-move-rot-hint", 0, 0, 0, 1),
                        MoveBtn(Lang.Get("evrorex:stallplan-move-reset"), "stallplan-move-reset-hint", 0, 0, 0, 0)))))), LeftW);
        // A hover ("i") next to the picture gives the legend.
        string legend = Lang.Get(L.Type == "standard" ? "evrorex:stallplan-legend-std" : "evrorex:stallplan-legend")
            + "\n" + Lang.Get("evrorex:stallplan-slots-hint")
            + (L.HasAwning && L.Props.Length > 0 ? "\n" + Lang.Get(L.Type == "standard" ? "evrorex:stallplan-props" : "evrorex:stallplan-props-long") : "");
        Gui.Widgets.Framework.Widget legendTip = Tip(new Surface(Looks.Well,
                Mid(Txt("i", T.OneLine(T.Strong(15f, Pal.Brass)))), 24f, 24f), legend);
        float cs = 10f;
        // Col is given null for the rows that packed or a missing move callback removes; the same
        // pattern recurs in the status and button rows.
        Gui.Widgets.Framework.Widget leftCol = Col(cs,
            Caps(Lang.Get(packed ? "evrorex:stallplan-packed-name" : "evrorex:stallplan-type")),
            packed
                ? new SizedBox(LeftW, null, Txt(Lang.Get("evrorex:type-" + L.Type) + ", " + StallLayout.WidthText(L.Width), T.Body(16f)))
                : TypeChoice(),
            Rule(LeftW),
            packed ? null : Labeled("evrorex:stallplan-width", width),
            packed ? null : Rule(LeftW),
            Row(8f, Caps(Lang.Get("evrorex:stallplan-layout")), legendTip),
            new Surface(Looks.Well, Pad(10f, StallScheme.Build(L, 400f, EmptyTile, sides: false, maxCell: 64f, big: true)),
                SchemeW),
            move == null ? null : Caps(Lang.Get("evrorex:stallplan-move")), pose);
        // Wells and other non-standard types reuse the Awning field as a roof, with their own
        // label and language prefix. The options come from AwningsFor, which depends on the type.
        var look = new List<Gui.Widgets.Framework.Widget> {
            Caps(Lang.Get("evrorex:stallplan-look")),
            Labeled("evrorex:stallplan-wood", Swatches(StallLayout.Woods, WoodHex,
                () => L.Wood, v => L.Wood = v, "evrorex:wood-")),
            // For a well the awning option is the roof over the frame
            Labeled(L.Type == "standard" ? "evrorex:stallplan-awning" : "evrorex:stallplan-roof",
                Cycle(StallLayout.AwningsFor(L.Type), () => L.Awning, v => L.Awning = v, L.Type == "standard" ? "evrorex:awning-" : "evrorex:roof-"))
        };
        // Pattern and edge only matter when there is an awning, so without one they are not shown
        // at all.
        if (L.HasAwning)
        {
            look.Add(Labeled("evrorex:stallplan-pattern",
                Cycle(StallLayout.PatternsFor(L.Type), () => L.Pattern, v => L.Pattern = v, well ? "evrorex:pattern-well-" : "evrorex:pattern-")));
            look.Add(Labeled("evrorex:stallplan-edge", Cycle(StallLayout.Edges, () => L.Edge, v => L.Edge = v, "evrorex:edge-")));
        }
        look.Add(Labeled("evrorex:stallplan-entry", Cycle(StallLayout.Entries, () => L.Entry, v => L.Entry = v, well ? "evrorex:entry-well-" : "evrorex:entry-")));
        if (L.Type == "standard") look.Add(Labeled("evrorex:stallplan-backcloth",
            new Stepper(Lang.Get(L.BackCloth ? "evrorex:yes" : "evrorex:no"), FlipCloth, FlipCloth, 220f)));
        // The two colour rows appear if either cloth surface exists: an awning, or the back cloth
        // that only standard stalls offer.
        if (L.HasAwning || L.BackCloth)
        {
            look.Add(Labeled("evrorex:stallplan-color",
                Swatches(StallLayout.Colors, ClothHex, () => L.Color, v => L.Color = v, "evrorex:color-")));
            look.Add(Labeled("evrorex:stallplan-color2",
                Swatches(StallLayout.Colors, ClothHex, () => L.Color2, v => L.Color2 = v, "evrorex:color-")));
        }
        look.Add(Labeled("evrorex:stallplan-sign",
            new Stepper(Lang.Get(L.Sign ? "evrorex:yes" : "evrorex:no"), Flip, Flip, 220f)));
        look.Add(Rule(RightW));
        look.Add(Caps(Lang.Get("evrorex:stallplan-decor")));
        look.Add(Labeled("evrorex:stallplan-lamps", Cycle(StallLayout.Lamps, () => L.Lamp, v => L.Lamp = v, "evrorex:lamps-")));
        // Only a stall with a roof has anything to hang a string from.
        if (L.HasAwning)
            look.Add(Labeled("evrorex:stallplan-bunting",
                new Stepper(Lang.Get(L.Bunting ? "evrorex:yes" : "evrorex:no"), FlipBunting, FlipBunting, 220f)));
        // Wells never get the bench toggle, and only stalls with an awning get the bunting toggle.
        if (L.Type != "well") look.Add(Labeled("evrorex:stallplan-bench",
            new Stepper(Lang.Get(L.Bench ? "evrorex:yes" : "evrorex:no"), FlipBench, FlipBench, 220f)));
        // Packed: the options are hidden and a hint stands in their place.
        Gui.Widgets.Framework.Widget rightCol = packed
            ? Col(cs, Caps(Lang.Get("evrorex:stallplan-look")),
                  new SizedBox(RightW, null, Txt(Lang.Get("evrorex:stallplan-packed-hint"), T.Body(15f, Pal.ParchmentDim))))
            : Col(cs, look.ToArray());
        // The estimate shows what the plan would come to before anything is placed: the materials
        // in total, the stage and stroke counts, and a hover listing each stage's tool, strokes
        // and materials.
        var estimate = new List<Gui.Widgets.Framework.Widget>
            { Caps(Lang.Get("evrorex:stallplan-estimate")) };
        // A packed stall shows only a fixed note here. The stage list below is empty in that case,
        // so the totals and the hover are skipped.
        if (packed) estimate.Add(new SizedBox(FullW, null, Txt(Lang.Get("evrorex:stallplan-packed-estimate"), T.Body(16f))));
        var stages = packed ? new List<StallSiteStage>() : L.CarcassStages();
        // agg keeps each material name once, in the order it first appears, and adds up its
        // quantities across stages. For example, planks ×4 in stage 1 plus planks ×2 and nails ×8
        // in stage 2 give "planks ×6, nails ×8".
        var agg = new List<(string Name, int Q)>();
        var stageLines = new System.Text.StringBuilder();
        // strokes adds up Strikes over all stages and feeds the summary caption together with the
        // stage count.
        int strokes = 0;
        for (int i = 0; i < stages.Count; i++)
        {
            var st = stages[i];
            strokes += st.Strikes;
            var kit = new System.Text.StringBuilder();
            foreach (var m in st.Materials)
            {
                if (kit.Length > 0) kit.Append(", ");
                kit.Append(Lang.Get(m.Name)).Append(" ×").Append(m.Qty);
                // The lookup is a linear search by exact name, which is enough for the few
                // materials a stage list holds.
                int k2 = agg.FindIndex(x => x.Name == m.Name);
                if (k2 < 0) agg.Add((m.Name, m.Qty));
                else agg[k2] = (m.Name, agg[k2].Q + m.Qty);
            }
            if (stageLines.Length > 0) stageLines.Append('\n');
            // Each stage becomes one hover line such as "2. name — tool, N strikes: material ×q,
            // …", numbered from 1.
            stageLines.Append(i + 1).Append(". ").Append(Lang.Get(st.Name)).Append(" — ")
                .Append(Lang.Get("evrorex:bigstall-site-tool-" + st.Tool)).Append(", ")
                .Append(Lang.Get("evrorex:stallplan-strikes", st.Strikes)).Append(": ")
                .Append(kit);
        }
        // With no stages, the estimate keeps only its heading (or the packed note), and no empty
        // tooltip is built.
        if (stages.Count > 0)
        {
            var aggText = new System.Text.StringBuilder();
            foreach (var (n, q) in agg)
            {
                if (aggText.Length > 0) aggText.Append(", ");
                aggText.Append(Lang.Get(n)).Append(" ×").Append(q);
            }
            estimate.Add(Tip(new SizedBox(FullW, null,
                Col(2f, Txt(aggText.ToString(), T.Body(16f)),
                    Txt(Lang.Get("evrorex:stallplan-est-sum", stages.Count, strokes), T.Caption(14f)))),
                stageLines.ToString()));
        }
        Gui.Widgets.Framework.Widget status = Col(2f,
            placable ? null : Txt(Lang.Get("evrorex:stallplan-place-bad"), T.Body(15f, Pal.Danger)));
        // The place button's label changes when packed. The instant button exists only with a
        // placeNow callback. The status box fills the rest of the row.
        var side = new List<Gui.Widgets.Framework.Widget>
        {
            new Plate(Lang.Get(packed ? "evrorex:stallplan-packed-place" : "evrorex:stallplan-place"), place,
                width: 160f, height: 34f, fontSize: 15f, selected: true),
            placeNow != null ? new Plate(Lang.Get("evrorex:stallplan-place-instant"), placeNow,
                width: 170f, height: 34f, fontSize: 15f) : null,
            new Plate(Lang.Get("evrorex:stallplan-cancel"), cancel, width: 110f, height: 34f, fontSize: 15f),
            new SizedBox(FullW - (placeNow != null ? 482 : 300), null, status)
        };
        // The card is stacked top to bottom: the two columns, a rule, the estimate, another rule,
        // and the button row.
        return Col(10f, RowTop(16f, Box(LeftW, null, leftCol), Box(RightW, null, rightCol)), Rule(FullW),
            Col(6f, estimate.ToArray()), Rule(FullW),
            Row(12f, side.ToArray()));
    }

    /// <summary>
    /// The yes/no steppers pass the same toggle to both arrows, so either arrow flips the value.
    /// Each toggle ends with Sfx.Press and poke.Fire, like every other control on the card.
    /// </summary>
    void Flip()
    {
        L.Sign = !L.Sign;
        Sfx.Press(); poke.Fire();
    }
    void FlipCloth()
    {
        L.BackCloth = !L.BackCloth;
        Sfx.Press(); poke.Fire();
    }
    void FlipBunting()
    {
        L.Bunting = !L.Bunting;
        Sfx.Press(); poke.Fire();
    }
    void FlipBench()
    {
        L.Bench = !L.Bench;
        Sfx.Press(); poke.Fire();
    }
}
