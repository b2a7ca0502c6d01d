/*
 * Edits a copy of the bench's repair config in a two-column dialog and sends it to the server on
 * save. Load copies be.Cfg into the draft and records its JSON. Dirty compares the draft's current
 * JSON with that snapshot, which drives the saved/unsaved label and whether Revert is enabled.
 * Every edit changes the draft in place and fires poke, which makes the Live body rebuild through
 * BuildBody. Server updates arrive through ConfigSynced and replace the draft only when it has no
 * unsaved edits; the handler is removed when the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using LHCore.Ui;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace LorriVel.RepairBench;

public class GuiDialogRepairBenchSetup : LhDialog
{
    /// <summary>
    /// Block entity whose Cfg is what Load copies and whose Pos addresses the save packet.
    /// </summary>
    private readonly BERepairBench be;
    private RepairConfig edit;
    /// <summary>
    /// JSON of the draft as last loaded or sent; the baseline that Dirty compares against.
    /// </summary>
    private string savedJson;
    /// <summary>
    /// Generation counter bumped by Load and built into every field widget key, so reloaded values
    /// replace whatever text the old fields held.
    /// </summary>
    private int gen;

    private const float LeftW = 300f;
    private const float ToggleW = 300f;
    private const float Gap = 32f;
    private const float Wd = 632f;

    public override string DialogCode => "lhrepairbench-setup";
    public override bool PrefersUngrabbedMouse => true;

    // Черновик правится напрямую; после мутаций экран перестраивается через poke.Fire().
    private readonly Poke poke = new Poke();
    // Контроллеры текстовых полей по ключу; сбрасываются при Load().
    private readonly Dictionary<string, TextEditingController> ctls = new();

    public GuiDialogRepairBenchSetup(BERepairBench be, ICoreClientAPI capi) : base(capi)
    {
        this.be = be;
        Load();
        be.ConfigSynced += OnSynced; // сервер прислал конфиг → подтянуть, если черновик чист
    }

    private void Load()
    {
        edit = be.Cfg.Copy();
        savedJson = edit.ToJson();
        // Clearing the controllers and bumping gen together force every text field to be rebuilt
        // from the reloaded values; without either, stale typed text would survive a revert or a
        // sync.
        ctls.Clear();
        gen++;
    }
    private void OnSynced()
    {
        // Unsaved edits win over an incoming server config, but the rebuild still runs either way.
        if (!Dirty) Load();
        poke.Fire();
    }
    /// <summary>
    /// Serializes the draft on every read, so editing a value back to its saved state counts as
    /// clean again once the JSON matches.
    /// </summary>
    private bool Dirty => edit.ToJson() != savedJson;

    protected override string Title => Lang.Get("lorrivel:repair-setup-title");
    protected override Widget Body()
    {
        // Rebuilt on a period of 1000 as well as on every poke, so values such as the game day
        // refresh without any input.
        return new Live(BuildBody, period: 1000, on: poke);
    }

    // --- ввод -------------------------------------------------------------------------------------

    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Accepts a comma as the decimal separator and trims spaces, so " 2,5 " parses as 2.5; null is
    /// treated as empty text and fails.
    /// </summary>
    private static bool TryNum(string s, out double v) =>
        double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
        && !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>
    /// Creates a controller the first time a key is requested and reuses it afterwards, so init
    /// only matters on the first request after Load.
    /// </summary>
    private TextEditingController Ctl(string key, string init)
    {
        if (!ctls.TryGetValue(key, out TextEditingController c)) { c = new TextEditingController(init ?? ""); ctls[key] = c; }
        return c;
    }

    // Текст обрезается до max; ключ виджета несёт поколение gen, так что после Load() поля создаются заново.
    private Widget Field(string key, string init, float width, Action<string> changed, int max = 200) => new SizedBox(width: width, child: new TextField(Ctl(key, init), onChanged: t =>
    {
        string s = t ?? "";
        // Writes the clipped text back into the controller so the field never holds more than max
        // characters.
        if (s.Length > max) { s = s.Substring(0, max); Ctl(key, s).Text = s; }
        changed?.Invoke(s);
        poke.Fire();
    }), key: new ValueKey<string>("f" + gen + "-" + key));

    // Числа только через TryNum: NaN и бесконечность отвергаются, мусор игнорируется до валидного числа.
    private Widget Num(string key, double value, float width, Action<double> set, double min = 0, double max = 1000000, bool integer = true)
        => Field(key, F(value), width, t =>
        {
            // Unparsable text leaves the config value unchanged. Integer fields are rounded before
            // clamping; the days field is non-integer with range 0.05..100000, so typing 0 stores
            // 0.05.
            if (!TryNum(t, out double v)) return;
            set(Math.Clamp(integer ? Math.Round(v) : v, min, max));
        }, max: 12);

    // Чекбокс: рамка, при включении — квадрат Accent внутри; кликабельна вся строка 300×28.
    private Widget Toggle(string label, bool on, Action<bool> set, string hint = null, string key = null)
    {
        Widget box = new Surface(new Look
        {
            Fill = Pal.WellDark, Radius = 3,
            Border = on ? Pal.Accent : Pal.Hair, BorderW = on ? 1.5f : 1f,
        },
        child: on ? W.Mid(new Surface(new Look { Fill = Pal.Accent, Radius = 2 }, null, 10, 10)) : null,
        width: 20, height: 20);
        // A click stores the negation of the value captured when the widget was built, then plays
        // a sound and rebuilds.
        return EvroRex.GuiDialogStallOwner.Clickable(W.Box(300, 28, W.Row(8, box, W.Box(272, null, W.Txt(label, T.OneLine(T.Body(15f, on ? Pal.Parchment : Pal.ParchmentDim)))))),
            300, 28, () => { set(!on); Sfx.Toggle(); poke.Fire(); }, hint);
    }

    // Подпись капсом, с подсказкой по наведению.
    private Widget Labeled(string caps, Widget w, string hint = null)
        => W.Col(4, hint == null ? W.Caps(caps) : W.Tip(W.Caps(caps), hint), w);

    private Widget BuildBody()
    {
        RepairConfig c = edit;
        // Shows a placeholder instead of the form when there is no draft.
        if (c is null) return W.Col(4, W.Txt("—", T.Caption()));
        var cal = capi.World.Calendar;
        // The game day is one-based: TotalDays 4.7 floors to 4 and shows as day 5. Below, percent
        // steps by 5 within 1..100, so 3 minus 5 gives 1. Access cycles through 0..2 in both
        // directions, and (a+2)%3 is one step back, so 0 goes to 2.
        string now = cal is null ? "—" : Lang.Get("lorrivel:repair-gamenow", (int)Math.Floor(cal.TotalDays) + 1);
        // Левая колонка — имя / дни / процент / доступ, правая — поведение.
        var left = W.Col(10, Labeled(Lang.Get("lorrivel:repair-name"), Field("name", c.Name, 300, v => c.Name = v, max: 60), Lang.Get("lorrivel:repair-name-hint")),
            Labeled(Lang.Get("lorrivel:repair-days-label"), Num("days", c.Days, 90, v => c.Days = v, 0.05, 100000, integer: false), Lang.Get("lorrivel:repair-days-hint")),
            Labeled(Lang.Get("lorrivel:repair-percent"), new Stepper(c.ToPercent + "%", () => { c.ToPercent = Math.Max(1, c.ToPercent - 5); poke.Fire(); }, () => { c.ToPercent = Math.Min(100, c.ToPercent + 5); poke.Fire(); }, 160), Lang.Get("lorrivel:repair-percent-hint")),
            Labeled(Lang.Get("lorrivel:repair-access"), new Stepper(Lang.Get("lorrivel:repair-access-" + c.Access), () => { c.Access = (c.Access + 2) % 3; poke.Fire(); }, () => { c.Access = (c.Access + 1) % 3; poke.Fire(); }, 260), Lang.Get("lorrivel:repair-access-hint")),
            W.Txt(now, T.Caption(13f)));
        var right = W.Col(8, W.Caps(Lang.Get("lorrivel:repair-behaviour")),
            Toggle(Lang.Get("lorrivel:repair-adminplace"), c.AdminOnlyPlace, v => c.AdminOnlyPlace = v, Lang.Get("lorrivel:repair-adminplace-hint"), "ap"),
            Toggle(Lang.Get("lorrivel:repair-hoppers"), c.Hoppers, v => c.Hoppers = v, Lang.Get("lorrivel:repair-hoppers-hint"), "hop"),
            Toggle(Lang.Get("lorrivel:repair-sound"), c.Sound, v => c.Sound = v, null, "snd"),
            Toggle(Lang.Get("lorrivel:repair-drop"), c.DropOnBreak, v => c.DropOnBreak = v, Lang.Get("lorrivel:repair-drop-hint"), "drp"),
            Toggle(Lang.Get("lorrivel:repair-showtimer"), c.ShowTimer, v => c.ShowTimer = v, Lang.Get("lorrivel:repair-showtimer-hint"), "shw"));
        // Read once so the Revert button's enabled state and the status label agree within one
        // build.
        bool dirty = Dirty;
        var actions = W.Row(12,
            new Plate(Lang.Get("lorrivel:repair-save"), () => Save(), true, null, Lang.Get("lorrivel:repair-save-hint"),
                140f, 34f, 15f, true),
            new Plate(Lang.Get("lorrivel:repair-revert"), () => { Load(); poke.Fire(); }, dirty, Lang.Get("lorrivel:repair-nochanges"), null,
                110f, 34f, 15f, false),
            W.Txt(dirty ? Lang.Get("lorrivel:repair-unsaved") : Lang.Get("lorrivel:repair-saved"),
                T.Caption(color: dirty ? Pal.Danger : Pal.Good)));
        return W.Col(12,
            W.RowTop(Gap, new SizedBox(width: LeftW, child: left), right),
            W.Rule(Wd),
            actions);
    }

    // Отправляет весь конфиг серверу и помечает черновик сохранённым.
    private void Save()
    {
        // Sanitize runs first so the sent payload and the new savedJson are both the normalized
        // draft; the rebuild then shows the saved state.
        edit.Sanitize();
        capi.Network.SendBlockEntityPacket(be.Pos, 6113, System.Text.Encoding.UTF8.GetBytes(edit.ToJson()));
        savedJson = edit.ToJson();
        Sfx.Commit();
        poke.Fire();
    }
    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        // Unsubscribes so the block entity stops calling into a closed dialog.
        be.ConfigSynced -= OnSynced;
    }
}
