// The core's notices: short messages shown on a player's screen, sent from the server or shown by the client itself.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace LHCore.Ui;

public static class LHNotice
{
    /// <summary>The server side of the core's notice channel (set by LHCoreSystem).</summary>
    internal static IServerNetworkChannel Server;

    static readonly Dictionary<ICoreClientAPI, List<(string Code, string Text)>> shown = new Dictionary<ICoreClientAPI, List<(string, string)>>();

    /// <summary>Server: sends a notice the player's client translates (langKey with args) in its own language. A null player does nothing.</summary>
    public static void Send(IServerPlayer player, string code, string langKey, params object[] args)
    {
        if (player == null || Server == null) return;
        Server.SendPacket(new LhNoticePacket
        {
            Code = code,
            Key = langKey,
            ArgsJson = ArgsToJson(args),
        }, player);
    }

    /// <summary>Numbers and strings stay as they are; anything JSON cannot carry goes as its text.</summary>
    static string ArgsToJson(object[] args)
    {
        if (args == null || args.Length == 0) return null;
        try { return JsonConvert.SerializeObject(args); }
        catch (Exception) { return JsonConvert.SerializeObject(args.Select(a => a?.ToString()).ToArray()); }
    }

    /// <summary>Server: sends a notice whose text is already translated. A null player does nothing.</summary>
    public static void SendText(IServerPlayer player, string code, string text, float? seconds = null)
    {
        if (player == null || Server == null) return;
        Server.SendPacket(new LhNoticePacket { Code = code, Text = text ?? "", Seconds = seconds ?? 0 }, player);
    }

    internal static void Receive(ICoreClientAPI capi, LhNoticePacket p)
    {
        string text = p.Text;
        if (text == null)
        {
            object[] args = p.ArgsJson == null ? new object[0] : JsonConvert.DeserializeObject<object[]>(p.ArgsJson) ?? new object[0];
            text = Lang.Get(p.Key ?? "", args);
        }
        Show(capi, p.Code, text, p.Seconds > 0 ? p.Seconds : null);
    }

    /// <summary>
    /// Client: shows a notice (text already translated): it is kept with its code until Take
    /// reads it. A null capi does nothing.
    /// </summary>
    public static void Show(ICoreClientAPI capi, string code, string text, float? seconds = null)
    {
        if (capi == null) return;
        if (!shown.TryGetValue(capi, out var list)) shown[capi] = list = new List<(string, string)>();
        list.Add((code ?? "", text ?? ""));
        if (list.Count > 200) list.RemoveAt(0);
    }

    /// <summary>The notices shown on this client since the last call, oldest first (the stand-in game prints them with the chat).</summary>
    public static List<(string Code, string Text)> Take(ICoreClientAPI capi)
    {
        if (capi == null || !shown.TryGetValue(capi, out var list)) return new List<(string, string)>();
        var copy = list.ToList();
        list.Clear();
        return copy;
    }
}
