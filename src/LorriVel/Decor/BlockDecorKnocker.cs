/*
 * Implements a door knocker. On the server, interacting plays a knock sound one or more times and
 * can send a localised message that names the knocker; all of this is configured by a "ring"
 * attribute object. A static cooldown table, keyed by position and shared by all knockers,
 * suppresses repeated knocks and is pruned once it grows large. An exception during knocking is
 * logged, and the interaction then falls back to the base behaviour, as it also does when there is
 * no "ring".
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace LorriVel.Decor
{
    public class BlockDecorKnocker : BlockDecorBig
    {
        /// <summary>
        /// Each key is the block id plus position. Each value is the world elapsed milliseconds of
        /// the last accepted knock.
        /// </summary>
        private static readonly Dictionary<string, long> lastKnock = new Dictionary<string, long>();

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            try
            {
                if (Knock(world, byPlayer, blockSel)) return true;
            }
            catch (Exception e)
            {
                try
                {
                    if (world != null) world.Api?.Logger?.Warning("[lorravia] стукач {0}: {1}", Code, e.Message);
                }
                catch { }
            }
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        private bool Knock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            JsonObject ring = Attributes?["ring"];
            if (ring == null || !ring.Exists || blockSel == null || world == null) return false;

            // The client reports success without doing anything; only the server plays sounds and
            // sends the message.
            if (world.Side != EnumAppSide.Server) return true;

            BlockPos p = blockSel.Position.Copy();
            long now = world.ElapsedMilliseconds;
            // Because the key includes the block id, replacing the knocker with a different block
            // resets its cooldown.
            string dkey = (Id) + ":" + p.X + ":" + p.Y + ":" + p.Z;

            long last;
            // The cooldown is in seconds and defaults to 2. A knock 1500 ms after the last one is
            // ignored; at 2000 ms it plays, as does any knock in a world whose clock began anew.
            if (lastKnock.TryGetValue(dkey, out last) && now >= last && now - last < (long)(ring["cooldown"].AsFloat(2f) * 1000f)) return true;
            lastKnock[dkey] = now;
            Prune(now);

            AssetLocation snd = new AssetLocation(ring["sound"].AsString("game:sounds/block/anvil1"));
            // If the configured sound has no .ogg asset, the fallback sound is used instead.
            if (!world.Api.Assets.Exists(snd.Clone().WithPathAppendixOnce(".ogg")))
            {
                snd = new AssetLocation(ring["fallback"].AsString("game:sounds/block/anvil1"));
            }
            float dy = ring["dy"].AsFloat(0.55f);
            float range = ring["range"].AsFloat(32f);
            float volume = ring["volume"].AsFloat(1f);
            int knocks = Math.Max(1, ring["knocks"].AsInt(1));
            float gap = ring["gap"].AsFloat(0.25f);

            Hit(world, snd, p, dy, range, volume);
            // Extra knocks are scheduled as delayed callbacks. With 3 knocks and a gap of 0.25,
            // they play at 0, 250 and 500 ms.
            for (int i = 1; i < knocks; i++)
            {
                float at = gap * i;
                try
                {
                    world.RegisterCallback(dt =>
                    {
                        try { Hit(world, snd, p, dy, range, volume); } catch { }
                    }, (int)(at * 1000f));
                }
                catch { }
            }

            string msg = ring["message"].AsString(null);
            if (msg != null)
            {
                // The player's name is passed as the first argument to the message, or "?" when it
                // is unknown.
                Say(world, p, ring["messageRange"].AsFloat(40f), Lang.Get(msg, byPlayer?.PlayerName ?? "?"));
            }
            return true;
        }

        private static void Hit(IWorldAccessor world, AssetLocation snd, BlockPos p, float dy, float range, float volume)
        {
            world.PlaySoundAt(snd, p.X + 0.5, p.Y + dy, p.Z + 0.5, null, true, range, volume);
        }

        private static long lastPrune;
        private static void Prune(long now)
        {
            // Pruning runs only when the table has at least 512 entries, and at most once a
            // minute.
            if (lastKnock.Count < MaxDoors || (now >= lastPrune && now - lastPrune < 60000L)) return;
            lastPrune = now;
            List<string> stale = new List<string>();
            foreach (KeyValuePair<string, long> kv in lastKnock)
            {
                // Entries older than two minutes, or newer than now, are removed.
                if (now - kv.Value > 120000L || kv.Value > now) stale.Add(kv.Key);
            }
            foreach (string s in stale) lastKnock.Remove(s);
            // If the table is still at the limit, it is emptied completely, which also resets
            // every active cooldown.
            if (lastKnock.Count >= MaxDoors) lastKnock.Clear();
        }
        private const int MaxDoors = 512;
    }
}
