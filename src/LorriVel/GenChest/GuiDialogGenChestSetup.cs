/*
 * Edits a working copy of a gen chest's config on the client and sends it to the block entity as
 * JSON when saved. The constructor loads a copy of the synced config. Every input writes straight
 * into that copy and then fires a shared poke, and the body, built through Live with that same
 * poke, is rebuilt from the copy. Unsaved changes are found by comparing a stripped JSON of the
 * copy with a baseline taken at load or save. Text inputs keep their controllers in a dictionary
 * keyed by rule and item ids, which is cleared and re-keyed on each reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Gui.Rendering;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using LHCore.Ui;

namespace LorriVel.GenChest
{
    /// <summary>Edit screen for a gen chest — client side. Left tab = the chest itself, right tab = its
    /// rules.</summary>
    public class GuiDialogGenChestSetup : LhDialog
    {
        /// <summary>
        /// The block entity that supplies the synced config, the server clock and the packet
        /// target; it keeps the live config, while the dialog only holds a copy.
        /// </summary>
        private readonly BEGenChest be;
        /// <summary>
        /// Working copy that all inputs change in place; it reaches the server only when Save sends
        /// it.
        /// </summary>
        private GenConfig edit;
        /// <summary>
        /// Baseline for Dirty: the stripped JSON of the copy as it was at the last load or save.
        /// </summary>
        private string savedJson;
        /// <summary>
        /// Holds the shown rule's id rather than its list index, so the selection survives
        /// reordering; when no rule has this id, the editor shows a prompt instead.
        /// </summary>
        private int selRule;
        // bumps on every reload, so all fields get fresh keys.
        private int gen;
        /// <summary>
        /// Fixed layout sizes: the rule list width, the rule editor's scroll area, and the whole
        /// page body.
        /// </summary>
        private const float ListW = 204f, EditW = 680f, EditH = 520f, BodyW = 920f, BodyH = 528f;
        /// <summary>
        /// Shared trigger: handlers fire it after changing state so that the Live body is built
        /// again.
        /// </summary>
        private Poke poke = new Poke();
        /// <summary>
        /// Text controllers by field key, kept across rebuilds so that text being typed survives
        /// each rebuild; Load clears them.
        /// </summary>
        private Dictionary<string, TextEditingController> ctls = new Dictionary<string, TextEditingController>();
        /// <summary>
        /// Preview stacks keyed by code, block flag and attribute hash; failed lookups are stored
        /// as null as well.
        /// </summary>
        private Dictionary<string, ItemStack> stackCache = new Dictionary<string, ItemStack>();
        /// <summary>
        /// 0 is the chest tab and 1 is the rules tab, which opens first.
        /// </summary>
        private int tab = 1;

        public override string DialogCode => "lhgenchest-setup";
        public override bool PrefersUngrabbedMouse => true;
        // the toggles share one width.
        private const float ToggleW = 300;

        /// <summary>
        /// Loads before it subscribes; OnGuiClosed removes the subscription again.
        /// </summary>
        public GuiDialogGenChestSetup(BEGenChest be, Vintagestory.API.Client.ICoreClientAPI capi) : base(capi)
        {
            this.be = be;
            Load();
            be.ConfigSynced += OnSynced;
        }

        /// <summary>
        /// Throws away all edits by taking a fresh copy of the synced config and resetting the
        /// baseline, so Dirty reads false afterwards. Clearing the controllers and bumping gen
        /// together gives every field a new key and a controller seeded from the reloaded values.
        /// The selection is kept while it still names a rule and otherwise falls back to the first
        /// rule; with no rules it is left unchanged.
        /// </summary>
        void Load()
        {
            edit = be.Cfg.Copy();
            savedJson = Strip(edit).ToJson();

            ctls.Clear();
            gen++;
            if (edit.Rules.Count > 0 && edit.Rules.All(r => r.Id != selRule)) selRule = edit.Rules[0].Id;
        }

        /// <summary>
        /// Runs whenever the block entity reports a synced config.
        /// </summary>
        void OnSynced()
        {
            // reload only when there is nothing to lose. Otherwise just repaint.
            if (!Dirty) Load();
            // Repaints even when the edits are kept, so that the run-state line, which reads the
            // synced config, shows the new counts.
            poke.Fire();
        }

        /// <summary>
        /// Works on a copy, so the edit copy keeps its real run fields.
        /// </summary>
        static GenConfig Strip(GenConfig c)
        {
            // per-instance state must never take part in the comparison (runs 0→1 is not a config change).
            var copy = c.Copy();
            foreach (var r in copy.Rules)
            {
                r.NextReal = 0;
                r.NextGame = -1;
                r.Runs = 0;
                r.LastRunReal = 0;
            }
            return copy;
        }

        /// <summary>
        /// Serializes on every read; BuildBody reads it once per build.
        /// </summary>
        bool Dirty => Strip(edit).ToJson() != savedJson;

        protected override string Title => Lang.Get("lorrivel:genchest-setup-title");

        protected override Widget Body() => new Live(BuildBody, 1000, poke);

        // ─── small helpers ─────────────────────────────

        static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Accepts a comma or a dot as the decimal mark and anything NumberStyles.Float allows, so
        /// " 1,5 " gives 1.5 and "1e3" gives 1000. Null counts as empty and fails. NaN and infinity
        /// are rejected, so they never reach a clamp.
        /// </summary>
        static bool TryNum(string s, out double v)
        {
            return double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>
        /// Creates the controller only the first time a key is asked for; after that init is
        /// ignored, so a box keeps what the user typed instead of being reset to the model value.
        /// </summary>
        TextEditingController Ctl(string key, string init)
        {
            TextEditingController c;
            if (!ctls.TryGetValue(key, out c)) ctls[key] = c = new TextEditingController(init ?? "");
            return c;
        }

        /// <summary>
        /// Changes a box's text from code when one field drives another; if the box has not been
        /// built yet it does nothing, because its first Ctl call will seed it from the model.
        /// </summary>
        void SetCtl(string key, string text)
        {
            TextEditingController c;
            if (ctls.TryGetValue(key, out c)) c.Text = text;
        }

        /// <summary>
        /// Cuts input to max characters and writes the cut text back into the controller, so the
        /// box shows what was kept; it then hands the text on and rebuilds. The widget key carries
        /// gen, so after Load each field's identity changes along with its controller.
        /// </summary>
        Widget Field(string key, string init, float width, Action<string> changed, int max = 200)
        {
            return new SizedBox(width, null, new TextField(Ctl(key, init), null, null, null, t =>
            {
                string s = t ?? "";
                if (s.Length > max) { s = s.Substring(0, max); Ctl(key, s).Text = s; }
                changed?.Invoke(s);
                poke.Fire();
            }), new ValueKey<string>("f" + gen + "-" + key));
        }

        /// <summary>
        /// Parses the text, rounds it when a whole number is wanted, then clamps it. With min 0 and
        /// max 90, typing "120" stores 90 while the box still reads "120". Math.Round rounds
        /// midpoints to even, so "2.5" stores 2. The box holds at most 12 characters.
        /// </summary>
        Widget Num(string key, double value, float width, Action<double> set, double min = 0,
            double max = 1e6, bool integer = true)
        {
            // "12x" leaves the old value standing; "12.9" in a whole-number box stores 13.
            return Field(key, F(value), width, t =>
            {
                if (!TryNum(t, out double v)) return;
                v = Math.Clamp(integer ? Math.Round(v) : v, min, max);
                set(v);
            }, 12);
        }

        /// <summary>
        /// Draws a 20-unit check square, filled when on, with the label cut to one line beside it;
        /// the label box is w - 28 to leave room for the square and the 8-unit gap. A click sets
        /// the opposite of the value captured at build time, plays a sound and rebuilds.
        /// </summary>
        Widget Toggle(string label, bool on, Action<bool> set, string hint = null, string key = null, float minWidth = 0)
        {
            // an optional width for a cell; the default matches how a lone toggle always sat.
            float w = minWidth > 0 ? minWidth : 220f;
            var box = new Surface(new Look { Fill = Pal.WellDark, Radius = 3, Border = on ? Pal.Accent : Pal.Hair,
                BorderW = on ? 1.5f : 1 },
                on ? W.Mid(new Surface(new Look { Fill = Pal.Accent, Radius = 2 }, null, 10, 10)) : null, 20, 20);
            var body = W.Box(w, 28, W.Row(8, box, W.Box(w - 28f, null,
                W.Txt(label, T.OneLine(T.Body(15, on ? Pal.Parchment : Pal.ParchmentDim))))));
            return EvroRex.GuiDialogStallOwner.Clickable(body, w, 28, () => { set(!on); Sfx.Toggle(); poke.Fire(); }, hint);
        }

        static Widget Gapped(params Widget[] ws) => W.Row(12, ws);

        /// <summary>
        /// The hint, when given, is shown on hover over the caption only.
        /// </summary>
        Widget Labeled(string caps, Widget w, string hint = null) => W.Col(4,
            hint == null ? W.Caps(caps) : W.Tip(W.Caps(caps), hint), w);

        // ─── body ──────────────────────────────────────

        Widget BuildBody()
        {
            // The rules tab label carries the current rule count, so adds and deletes show in it
            // at once.
            var tabs = W.Row(4, new LeatherTab(Lang.Get("lorrivel:genchest-tab-chest"), tab == 0, () => { tab = 0; poke.Fire(); }),
                new LeatherTab(Lang.Get("lorrivel:genchest-tab-rules") + " (" + edit.Rules.Count + ")", tab == 1,
                    () => { tab = 1; poke.Fire(); }));

            // Only the active tab's content is built.
            var page = new SizedBox(BodyW, BodyH, tab == 0 ? ChestTab() : RulesTab());
            bool dirty = Dirty;
            var sel = edit.Rules.FirstOrDefault(r => r.Id == selRule);
            // Run-now saves first, so the server runs the rule from the config just sent, and then
            // sends the rule id as text. Revert is disabled, with a reason shown, while nothing
            // differs. The status text turns red while there are unsaved edits.
            var foot = W.Row(12, new Plate(Lang.Get("lorrivel:genchest-save"), Save, true, null, Lang.Get("lorrivel:genchest-save-hint"), 140, 34, 15, true),
                sel == null || tab != 1 ? null : new Plate(Lang.Get("lorrivel:genchest-runnow"),
                    () => { Save(); Send(6102, sel.Id.ToString()); },
                    true, null, Lang.Get("lorrivel:genchest-runnow-hint"), 160, 34, 15),
                new Plate(Lang.Get("lorrivel:genchest-revert"), () => { Load(); poke.Fire(); }, dirty,
                    Lang.Get("lorrivel:genchest-nochanges"), null, 110, 34, 15),
                W.Txt(dirty ? Lang.Get("lorrivel:genchest-unsaved") : Lang.Get("lorrivel:genchest-saved"),
                    T.Caption(14, dirty ? Pal.Danger : Pal.Good)));

            return W.Col(12, tabs, page, W.Rule(BodyW), foot);
        }

        void Send(int packet, string text)
        {
            // The payload is UTF-8 text; null is sent as an empty payload.
            byte[] b = Encoding.UTF8.GetBytes(text ?? "");
            capi.Network.SendBlockEntityPacket(be.Pos, packet, b);
        }

        /// <summary>
        /// Sanitize changes the copy itself before it is sent, so any corrections show in the
        /// dialog. The baseline is taken afterwards and without waiting for the server, so Dirty
        /// reads false right away and the next sync reloads the copy.
        /// </summary>
        void Save()
        {
            edit.Sanitize();
            Send(6101, edit.ToJson());
            savedJson = Strip(edit).ToJson();
            Sfx.Commit();
            poke.Fire();
        }

        // ─── chest tab ─────────────────────────────────

        Widget ChestTab()
        {
            var c = edit;
            // The zone stepper walks from -13 to 14, with -13 standing for the stored value 99.
            // From +14, next wraps to -13 and stores 99; next again stores -12; from -12, previous
            // goes back to 99.
            int tzIdx = c.Tz == 99 ? -13 : c.Tz;
            long nowMs = be.ServerNowMs;
            // The server clock is in Unix milliseconds. The server's own offset is in minutes,
            // while a chosen zone shifts by whole hours.
            DateTime serverNow = DateTimeOffset.FromUnixTimeMilliseconds(nowMs).UtcDateTime.AddMinutes(be.ServerTzMin);
            // 99 = follow the server's own zone.
            DateTime shown = c.Tz == 99 ? serverNow : DateTimeOffset.FromUnixTimeMilliseconds(nowMs).UtcDateTime.AddHours(c.Tz);
            IClientGameCalendar cal = capi.World.Calendar;
            // The day number is 1-based: TotalDays 0.5 shows as day 1.
            string gameLine = cal == null ? "—" : Lang.Get("lorrivel:genchest-gamenow",
                (int)Math.Floor(cal.TotalDays) + 1, GenFmt.Clock(cal.HourOfDay));

            // The slot stepper cycles 9, 18, 27, 36 and wraps both ways, so next from 36 gives 9;
            // the label also shows the count divided by 9. The weekday index shifts DayOfWeek so
            // that Monday is 0 and Sunday is 6, the same index the rule day chips use.
            var left = W.Col(10,
                Labeled(Lang.Get("lorrivel:genchest-name"), Field("name", c.Name, ToggleW, v => c.Name = v, 60), Lang.Get("lorrivel:genchest-name-hint")),
                Labeled(Lang.Get("lorrivel:genchest-slots"),
                    new Stepper(Lang.Get("lorrivel:genchest-slots-n", c.Slots, c.Slots / 9),
                        () => { c.Slots = c.Slots <= 9 ? 36 : c.Slots - 9; poke.Fire(); },
                        () => { c.Slots = c.Slots >= 36 ? 9 : c.Slots + 9; poke.Fire(); }, ToggleW),
                    Lang.Get("lorrivel:genchest-slots-hint")),
                Labeled(Lang.Get("lorrivel:genchest-tz"),
                    new Stepper(GenFmt.TzName(c.Tz, be.ServerTzMin),
                        () => { tzIdx = tzIdx <= -13 ? 14 : tzIdx - 1; c.Tz = tzIdx < -12 ? 99 : tzIdx; poke.Fire(); },
                        () => { tzIdx = tzIdx >= 14 ? -13 : tzIdx + 1; c.Tz = tzIdx < -12 ? 99 : tzIdx; poke.Fire(); }, ToggleW),
                    Lang.Get("lorrivel:genchest-tz-hint")),
                W.Txt(Lang.Get("lorrivel:genchest-now", shown.ToString("HH:mm", CultureInfo.InvariantCulture),
                    Lang.Get("lorrivel:genchest-wd-" + (((int)shown.DayOfWeek + 6) % 7))), T.Caption(13)),
                W.Txt(gameLine, T.Caption(13)));

            // Each toggle sets one flag on the copy; nothing is sent until Save.
            var right = W.Col(8, W.Caps(Lang.Get("lorrivel:genchest-access")),
                Toggle(Lang.Get("lorrivel:genchest-paused-t"), c.Paused, v => c.Paused = v,
                    Lang.Get("lorrivel:genchest-paused-hint"), minWidth: ToggleW),
                Toggle(Lang.Get("lorrivel:genchest-put"), c.PlayersPut, v => c.PlayersPut = v,
                    Lang.Get("lorrivel:genchest-put-hint"), minWidth: ToggleW),
                Toggle(Lang.Get("lorrivel:genchest-adminopen"), c.AdminOnlyOpen, v => c.AdminOnlyOpen = v,
                    Lang.Get("lorrivel:genchest-adminopen-hint"), minWidth: ToggleW),
                Toggle(Lang.Get("lorrivel:genchest-hopper"), c.HopperPull, v => c.HopperPull = v,
                    Lang.Get("lorrivel:genchest-hopper-hint"), minWidth: ToggleW),
                Toggle(Lang.Get("lorrivel:genchest-showtimer"), c.ShowTimer, v => c.ShowTimer = v,
                    Lang.Get("lorrivel:genchest-showtimer-hint"), minWidth: ToggleW),
                Toggle(Lang.Get("lorrivel:genchest-sound"), c.Sound, v => c.Sound = v, minWidth: ToggleW),
                Toggle(Lang.Get("lorrivel:genchest-drop"), c.DropOnBreak, v => c.DropOnBreak = v,
                    Lang.Get("lorrivel:genchest-drop-hint"), minWidth: ToggleW));

            return W.RowTop(32, left, right);
        }

        // ─── rules tab ─────────────────────────────────

        Widget RulesTab()
        {
            var rows = new List<Widget>();
            foreach (GenRule rr in edit.Rules)
            {
                GenRule r = rr;
                bool picked = r.Id == selRule;
                // An unnamed rule is labeled with its position, so its label changes when it is
                // moved.
                string name = string.IsNullOrWhiteSpace(r.Name)
                    ? Lang.Get("lorrivel:genchest-rule-n", edit.Rules.IndexOf(r) + 1) : r.Name;
                // an OFF rule must not look like a live one: it shows as a tag.
                var btn = new Surface(picked ? Looks.Selected : Looks.Well,
                    W.Pad(EdgeInsets.Symmetric(0, 8), W.Box(176, 30, W.Row(6,
                        W.Box(r.Enabled ? 176 : 132, null, W.Txt(name, T.OneLine(T.Body(15,
                            picked ? Pal.Brass : r.Enabled ? Pal.Parchment : Pal.Muted)))),
                        r.Enabled ? null : W.Txt(Lang.Get("lorrivel:genchest-rule-off"), T.Caption(13))))),
                    192, 30);
                // The hover text is the rule's Summary.
                rows.Add(EvroRex.GuiDialogStallOwner.Clickable(btn, 192, 30, () => { selRule = rr.Id; Sfx.Tab(); poke.Fire(); }, Summary(r)));
            }
            if (rows.Count == 0) rows.Add(new SizedBox(192, null, W.Txt(Lang.Get("lorrivel:genchest-norules"), T.Caption(14))));

            var sel = edit.Rules.FirstOrDefault(r => r.Id == selRule);
            // Add and copy stop at 48 rules; copy, delete and the move arrows need a selected
            // rule.
            var left = W.Col(8, new ScrollWell(W.Col(4, rows.ToArray()), ListW, 436),
                W.Row(6, new Plate("+", AddRule, edit.Rules.Count < 48, null,
                    Lang.Get("lorrivel:genchest-rule-add"), 40, 34, 15),
                    new Plate(Lang.Get("lorrivel:genchest-rule-copy"), () => CopyRule(sel), sel != null && edit.Rules.Count < 48, null, null, 70, 34, 15),
                    new Plate(Lang.Get("lorrivel:genchest-rule-del-short"), () => DeleteRule(sel),
                        sel != null, null, Lang.Get("lorrivel:genchest-rule-del"), 80, 34, 15)),
                W.Row(6, new Plate("↑", () => MoveRule(sel, -1), sel != null, null, null, 40, 34, 15),
                    new Plate("↓", () => MoveRule(sel, 1), sel != null, null, null, 40, 34, 15)));

            // With no selection, a box of the editor's size keeps the layout steady.
            return W.RowTop(20, left, sel == null
                ? W.Box(688, BodyH, W.Mid(W.Txt(Lang.Get("lorrivel:genchest-pick-rule"), T.Caption(14))))
                : RuleEditor(sel));
        }

        void AddRule()
        {
            // The default number is the count before adding, so with 2 rules the new one gets 3;
            // after deletes, numbers can repeat.
            var r = new GenRule { Id = edit.NewId(), Name = Lang.Get("lorrivel:genchest-rule-n", edit.Rules.Count + 1) };
            edit.Rules.Add(r);
            selRule = r.Id; poke.Fire();
        }

        void CopyRule(GenRule r)
        {
            if (r == null) return;
            // The copy and each of its items get new ids, so field keys built from those ids don't
            // share controllers with the source. The name gets " 2" appended, and Trim turns an
            // empty name into "2". The run counters are reset, so the copy starts with no history.
            var c = r.Copy();
            c.Id = edit.NewId();
            c.Name = (r.Name + " 2").Trim();
            c.Runs = 0; c.NextReal = 0; c.NextGame = -1; c.LastRunReal = 0;
            foreach (var it in c.Items) it.Id = edit.NewId();
            // beside its source.
            edit.Rules.Insert(edit.Rules.IndexOf(r) + 1, c);
            selRule = c.Id; poke.Fire();
        }

        void DeleteRule(GenRule r)
        {
            if (r == null) return;
            // Selects whichever rule now sits at the deleted position. Deleting index 2 of 3
            // clamps to 1, the new last rule; emptying the list sets the selection to 0.
            int i = edit.Rules.IndexOf(r);
            edit.Rules.Remove(r);
            selRule = edit.Rules.Count == 0 ? 0 : edit.Rules[Math.Clamp(i, 0, edit.Rules.Count - 1)].Id;
            poke.Fire();
        }

        void MoveRule(GenRule r, int d)
        {
            if (r == null) return;
            // Moves by d places; at either end nothing happens. In the tuple swap, r is the
            // element at i.
            int i = edit.Rules.IndexOf(r), j = i + d;
            if (j < 0 || j >= edit.Rules.Count) return;
            (edit.Rules[i], edit.Rules[j]) = (edit.Rules[j], r);
            poke.Fire();
        }

        string UnitName(GenUnit u, bool game)
        {
            // The lang key is the unit's number, with a "g" suffix for the game-time wording.
            return Lang.Get("lorrivel:genchest-unit-" + (int)u + (game ? "g" : ""));
        }

        string Summary(GenRule r)
        {
            // Modes ordered before RealDaily show "every N unit"; daily modes show their parsed
            // times.
            string when = r.Time < GenTime.RealDaily
                ? Lang.Get("lorrivel:genchest-sum-every", F(r.Every), UnitName(r.Unit, r.IsGame))
                : Lang.Get(r.IsGame ? "lorrivel:genchest-sum-daily-g" : "lorrivel:genchest-sum-daily",
                    GenSchedule.FormatTimes(GenSchedule.ParseTimes(r.Times, 24)));
            return when + " · " + Lang.Get("lorrivel:genchest-sum-items", r.Items.Count);
        }

        Widget RuleEditor(GenRule r)
        {
            // Field keys carry the rule id, so each rule keeps its own boxes when the selection
            // switches.
            string pfx = "r" + r.Id + "-";
            bool daily = r.IsDaily;
            // Both arrows step through four modes and wrap: adding 3 mod 4 is one step back, e.g.
            // 0 becomes 3.
            var mode = new Stepper(Lang.Get(new[] { "lorrivel:genchest-mode-0", "lorrivel:genchest-mode-1", "lorrivel:genchest-mode-2", "lorrivel:genchest-mode-3" }[(int)r.Time]),
                () => { r.Time = (GenTime)(((int)r.Time + 3) % 4); FixUnit(r); poke.Fire(); },
                () => { r.Time = (GenTime)(((int)r.Time + 1) % 4); FixUnit(r); poke.Fire(); }, 280);

            Widget timing;
            if (daily)
            {
                var times = r.Times;
                IClientGameCalendar gcRule = capi.World.Calendar;
                // Game-time rules parse their times against the calendar's hours per day; real
                // time, or a missing calendar, uses 24.
                float hpd = r.IsGame && gcRule != null ? gcRule.HoursPerDay : 24f;
                var parsed = GenSchedule.ParseTimes(times, hpd);
                Widget days = null;
                // Day chips exist only in real daily mode; each chip flips bit i of Days for
                // weekday index i.
                if (r.Time == GenTime.RealDaily)
                {
                    var dayChips = new List<Widget>();
                    for (int i = 0; i < 7; i++)
                    {
                        int bit = 1 << i;
                        bool on = (r.Days & bit) != 0;
                        var day = new Surface(on ? Looks.Selected : Looks.Well,
                            W.Mid(W.Txt(Lang.Get("lorrivel:genchest-wd-" + i), T.OneLine(T.Body(14, on ? Pal.Brass : Pal.ParchmentDim)))), 40, 30);
                        dayChips.Add(EvroRex.GuiDialogStallOwner.Clickable(day, 40, 30, () => { r.Days ^= bit; Sfx.Toggle(); poke.Fire(); }));
                    }
                    days = Labeled(Lang.Get("lorrivel:genchest-days"), W.Row(4, dayChips.ToArray()));
                }
                // The preview beside the box is parsed from the text at build time and turns into
                // a red message when nothing parses.
                timing = W.Col(8,
                    Labeled(Lang.Get(r.IsGame ? "lorrivel:genchest-times-g" : "lorrivel:genchest-times"),
                        W.Row(10, Field(pfx + "times", r.Times, ToggleW, v => r.Times = v, 200),
                            W.Txt(parsed.Count == 0 ? Lang.Get("lorrivel:genchest-times-bad")
                                : GenSchedule.FormatTimes(parsed), T.Caption(13, parsed.Count == 0 ? Pal.Danger : Pal.Muted))),
                        Lang.Get("lorrivel:genchest-times-hint")),
                    days);
            }
            else
            {
                // Every takes fractions from 0.1 to 100000; the unit stepper wraps through three
                // units; jitter is a whole number from 0 to 90.
                timing = Gapped(
                    Labeled(Lang.Get("lorrivel:genchest-every"), Num(pfx + "every", r.Every, 80, v => r.Every = v, 0.1, 1e5, false)),
                    Labeled(Lang.Get("lorrivel:genchest-unit"),
                        new Stepper(UnitName(r.Unit, r.IsGame), () => { r.Unit = (GenUnit)(((int)r.Unit + 2) % 3); poke.Fire(); },
                            () => { r.Unit = (GenUnit)(((int)r.Unit + 1) % 3); poke.Fire(); }, 150)),
                    Labeled(Lang.Get("lorrivel:genchest-jitter"), Num(pfx + "jit", r.Jitter, 60, v => r.Jitter = (int)v, 0, 90),
                        Lang.Get("lorrivel:genchest-jitter-hint")));
            }

            // run state comes from the synced config, not from the edit copy.
            var state = be.Cfg.Rules.FirstOrDefault(x => x.Id == r.Id);
            // A null state means the server does not know the rule yet. The max-runs part appears
            // only when it is above 0. The next-run text is asked for only for enabled rules, and
            // null falls back to "none". The last run is shown as the time elapsed on the server
            // clock.
            string info = state != null ? Lang.Get("lorrivel:genchest-state", state.Runs, r.MaxRuns > 0 ? "/" + r.MaxRuns : "",
                r.Enabled ? be.NextText(state) ?? Lang.Get("lorrivel:genchest-next-none") : Lang.Get("lorrivel:genchest-next-none"),
                state.LastRunReal > 0 ? GenFmt.Real(be.ServerNowMs - state.LastRunReal) : "—")
                : Lang.Get("lorrivel:genchest-state-new");

            // The catch-up cap appears only while catch-up is on. Max runs allows 0 to 1e9. Reset
            // sends the rule id on its own packet, works only for rules the server knows, and
            // leaves the edit copy alone.
            var head = W.Col(8,
                Gapped(Labeled(Lang.Get("lorrivel:genchest-rule-name"), Field(pfx + "name", r.Name, 180, v => r.Name = v, 40)),
                    W.Col(4, W.Caps(" "), Toggle(Lang.Get("lorrivel:genchest-enabled"), r.Enabled, v => r.Enabled = v, key: pfx + "en", minWidth: 140)),
                    Labeled(Lang.Get("lorrivel:genchest-when"), mode)),
                timing,
                Gapped(
                    W.Col(4, W.Caps(" "), Toggle(Lang.Get("lorrivel:genchest-catchup"), r.CatchUp, v => r.CatchUp = v,
                        Lang.Get("lorrivel:genchest-catchup-hint"), key: pfx + "cu", minWidth: 240)),
                    r.CatchUp ? Labeled(Lang.Get("lorrivel:genchest-catchupmax"), Num(pfx + "cum", r.CatchUpMax, 60,
                        v => r.CatchUpMax = (int)v, 1, 1000, true)) : null,
                    Labeled(Lang.Get("lorrivel:genchest-maxruns"), Num(pfx + "max", r.MaxRuns, 70, v => r.MaxRuns = (int)v, 0, 1e9, true),
                        Lang.Get("lorrivel:genchest-maxruns-hint")),
                    W.Col(4, W.Caps(" "), new Plate(Lang.Get("lorrivel:genchest-reset"),
                        () => Send(6103, r.Id.ToString()), state != null,
                        null, Lang.Get("lorrivel:genchest-reset-hint"), 0, 30, 14) { Danger = true })),
                new SizedBox(650, null, W.Txt(info, T.Caption(14))));

            // The pick stepper wraps through three modes, and its count (1 to 48) appears only for
            // SomeByWeight. Both arrows of the full stepper flip between its two values.
            var fill = W.Col(8,
                Gapped(Labeled(Lang.Get("lorrivel:genchest-pick"),
                    new Stepper(Lang.Get(new[] { "lorrivel:genchest-pick-0", "lorrivel:genchest-pick-1", "lorrivel:genchest-pick-2" }[(int)r.Pick]),
                        () => { r.Pick = (GenPick)(((int)r.Pick + 2) % 3); poke.Fire(); },
                        () => { r.Pick = (GenPick)(((int)r.Pick + 1) % 3); poke.Fire(); }, 260),
                    Lang.Get("lorrivel:genchest-pick-hint")),
                    r.Pick == GenPick.SomeByWeight ? Labeled(Lang.Get("lorrivel:genchest-pickcount"), Num(pfx + "pc", r.PickCount, 60,
                        v => r.PickCount = (int)v, 1, 48, true)) : null,
                    Labeled(Lang.Get("lorrivel:genchest-full"),
                        new Stepper(Lang.Get("lorrivel:genchest-full-" + (int)r.Full), () => { r.Full = (GenFull)(1 - (int)r.Full); poke.Fire(); },
                            () => { r.Full = (GenFull)(1 - (int)r.Full); poke.Fire(); }, 200))),
                Gapped(Toggle(Lang.Get("lorrivel:genchest-clear"), r.ClearBefore, v => r.ClearBefore = v,
                    Lang.Get("lorrivel:genchest-clear-hint"), pfx + "cl", minWidth: 320)),
                Gapped(Labeled(Lang.Get("lorrivel:genchest-msg"), Field(pfx + "msg", r.Message, 400, v => r.Message = v, 300), Lang.Get("lorrivel:genchest-msg-hint")),
                    Labeled(Lang.Get("lorrivel:genchest-radius"), Num(pfx + "rad", r.Radius, 70, v => r.Radius = (int)v, -1, 1e4, true),
                        Lang.Get("lorrivel:genchest-radius-hint"))));

            // The whole editor scrolls inside a fixed EditW by EditH area.
            return new ScrollWell(W.Col(10, head, W.Rule(660), fill, W.Rule(660), Items(r)), EditW, EditH);
        }

        /// <summary>
        /// Any Unit not defined in GenUnit is replaced by Minutes; this runs after each mode
        /// change.
        /// </summary>
        static void FixUnit(GenRule r) { if (!Enum.IsDefined(typeof(GenUnit), r.Unit)) r.Unit = GenUnit.Minutes; }

        // ─── items ─────────────────────────────────────

        ItemStack Display(GenEntry e)
        {
            // A fixed seed gives a random-sized preview the same result on every rebuild. An
            // exception counts as an unknown item and is cached as null, so a failing code is not
            // retried on each rebuild.
            string key = e.Code + "|" + e.IsBlock + "|" + (e.Attr?.GetHashCode() ?? 0);
            if (stackCache.TryGetValue(key, out var s)) return s;
            try { s = BEGenChest.MakeStack(capi.World, e, new Random(1)); }
            catch (Exception) { s = null; }
            return stackCache[key] = s;
        }

        /// <summary>
        /// Null when there is no player or inventory, or the active slot is empty.
        /// </summary>
        ItemStack Held() => capi.World.Player?.InventoryManager?.ActiveHotbarSlot?.Itemstack;

        Widget Items(GenRule r)
        {
            string pfx = "r" + r.Id + "-";
            // The weight column exists only for pick modes other than AllChances.
            bool weighted = r.Pick != GenPick.All;

            var column = new List<Widget>();
            // The header widths match the cells of each item row below.
            column.Add(W.Row(6,
                W.Box(36, 20, null), // swatch column
                W.Box(150, 20, W.Caps(Lang.Get("lorrivel:genchest-col-item"))),
                W.Box(50, 20, W.Tip(W.Caps(Lang.Get("lorrivel:genchest-col-min")), Lang.Get("lorrivel:genchest-col-min-hint"))),
                W.Box(50, 20, W.Caps(Lang.Get("lorrivel:genchest-col-max"))),
                W.Box(50, 20, W.Tip(W.Caps(Lang.Get("lorrivel:genchest-col-chance")), Lang.Get("lorrivel:genchest-col-chance-hint"))),
                weighted ? W.Box(50, 20, W.Tip(W.Caps(Lang.Get("lorrivel:genchest-col-weight")), Lang.Get("lorrivel:genchest-col-weight-hint"))) : null,
                W.Box(60, 20, W.Tip(W.Caps(Lang.Get("lorrivel:genchest-col-cap")), Lang.Get("lorrivel:genchest-col-cap-hint")))));

            foreach (var it in r.Items)
            {
                GenEntry e = it;
                string ek = pfx + "e" + it.Id + "-";
                ItemStack stack = Display(it);
                // a wildcard does not NAME one item — show the code in full.
                bool wild = it.Code.Contains('*') || it.Code.Contains('?');
                // An unknown code is shown raw in red; a wildcard code is shown raw in brass;
                // anything else shows the stack's name.
                string label = stack == null ? it.Code : wild ? it.Code : stack.GetName();

                Widget sw = stack == null
                    ? W.Box(32, 32, W.Mid(W.Txt("?", T.Plate(16, Pal.Danger))))
                    : new ItemStackDisplay(stack, 32, 32, 48);
                // Raising Min above Max pushes Max up and rewrites its box, e.g. min 5 with max 3
                // makes both 5. Chance takes fractions from 0 to 100. Min, Max and Cap use the
                // default whole-number range of 0 to 1e6.
                column.Add(W.Row(6,
                    new Surface(Looks.Slot, W.Mid(sw), 36, 36),
                    new SizedBox(150, null, W.Tip(W.Txt(label, T.OneLine(T.Body(14, stack == null ? Pal.Danger : wild ? Pal.Brass : Pal.Parchment))),
                            it.Code + (it.Attr != null ? "\n" + Lang.Get("lorrivel:genchest-exact") : "") + (stack == null ? "\n" + Lang.Get("lorrivel:genchest-unknown") :
                                wild ? "\n" + Lang.Get("lorrivel:genchest-wild") : ""))),
                    Num(ek + "min", it.Min, 50, v => { e.Min = (int)v; if (e.Max < e.Min) { e.Max = e.Min; SetCtl(ek + "max", F(e.Max)); } }),
                    Num(ek + "max", it.Max, 50, v => e.Max = (int)v),
                    Num(ek + "ch", it.Chance, 50, v => e.Chance = (float)v, 0, 100, false),
                    weighted ? Num(ek + "w", it.Weight, 50, v => e.Weight = (float)v, 0, 1e5, false) : null,
                    Num(ek + "cap", it.Cap, 60, v => e.Cap = (int)v),
                    new Plate(Lang.Get("lorrivel:genchest-fromhand-short"), () => FromHand(e, ek), true,
                        null, Lang.Get("lorrivel:genchest-fromhand-replace"), 0, 30, 15),
                    new Plate("×", () => { r.Items.Remove(e); poke.Fire(); }, true,
                        null, Lang.Get("lorrivel:genchest-item-del"), 30, 30, 15, false, null, true)));
            }
            // A red line warns when the rule has no items.
            if (r.Items.Count == 0) column.Add(W.Txt(Lang.Get("lorrivel:genchest-noitems"), T.Caption(14, Pal.Danger)));

            var held = Held();
            // At most 48 items per rule.
            bool can = r.Items.Count < 48;
            // The code box has no change handler; AddByCode reads its controller directly.
            var add = W.Row(8,
                new Plate(Lang.Get("lorrivel:genchest-fromhand"), () => AddFromHand(r), can && held != null,
                    held == null ? Lang.Get("lorrivel:genchest-hand-empty") : null, Lang.Get("lorrivel:genchest-fromhand-hint"), 150, 34, 15),
                W.Txt(Lang.Get("lorrivel:genchest-or"), T.Caption(13)),
                Field("addcode", "", 220, null, 200),
                new Plate(Lang.Get("lorrivel:genchest-bycode"), () => AddByCode(r), can, null, Lang.Get("lorrivel:genchest-bycode-hint"), 110, 34, 15));

            return W.Col(6, W.Caps(Lang.Get("lorrivel:genchest-items")), W.Col(4, column.ToArray()), W.Gap(4), add);
        }

        void FromHand(GenEntry e, string ek)
        {
            // Refills the entry from the held stack and keeps its Id; an empty hand only plays the
            // deny sound.
            var held = Held();
            if (held == null) { Sfx.Deny(); return; }
            BEGenChest.FillFromStack(e, held);
            poke.Fire();
        }

        void AddFromHand(GenRule r)
        {
            var held = Held();
            if (held == null) { Sfx.Deny(); return; }
            // Min and Max both start at the held size, so holding 12 gives exactly 12.
            var e = new GenEntry { Id = edit.NewId(), Min = held.StackSize, Max = held.StackSize };
            BEGenChest.FillFromStack(e, held);
            r.Items.Add(e);
            Sfx.Commit(); poke.Fire();
        }

        void AddByCode(GenRule r)
        {
            // Ctl returns the existing controller, so the init value is ignored and the typed text
            // is read.
            string code = (Ctl("addcode", "")?.Text ?? "").Trim();
            if (code.Length == 0) { Sfx.Deny(); return; }
            // a block only when the code resolves to one and names a single item (no wildcard).
            var e = new GenEntry { Id = edit.NewId(), Code = code };
            // Resolves the code through the same cache; null leaves IsBlock at its default.
            ItemStack hit = Display(e);
            if (hit != null)
            {
                e.IsBlock = hit.Class == EnumItemClass.Block && !code.Contains('*') && !code.Contains('?');
            }
            r.Items.Add(e);
            // Clears the box after the item is added.
            SetCtl("addcode", "");
            Sfx.Commit(); poke.Fire();
        }

        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            // Unsubscribes so that later syncs no longer reach the closed dialog.
            be.ConfigSynced -= OnSynced;
        }
    }
}
