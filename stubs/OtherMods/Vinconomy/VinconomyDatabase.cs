// Stand-in for the outside trade mod (Vinconomy): its stock database on Microsoft.Data.Sqlite.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Commercially.Vinconomy.Database
{
    /// <summary>Stall stock in a SQLite file in the world's data folder.</summary>
    public class VinconomyDatabase
    {
        private readonly string path;

        public VinconomyDatabase(ICoreServerAPI api)
        {
            path = Path.Combine(api.GetOrCreateDataPath("Vinconomy"), "vinconomy.db");
            using var conn = GetConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS Products (" +
                "X INTEGER NOT NULL, Y INTEGER NOT NULL, Z INTEGER NOT NULL, StallSlot INTEGER NOT NULL, " +
                "Item TEXT NOT NULL, Qty INTEGER NOT NULL, UNIQUE(X, Y, Z, StallSlot))";
            cmd.ExecuteNonQuery();
        }

        /// <summary>A new, unopened connection to the database file; the caller opens and disposes it.</summary>
        public SqliteConnection GetConnection()
        {
            var cs = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
            return new SqliteConnection(cs.ToString());
        }

        /// <summary>
        /// Writes the stock of one stall slot. It always inserts, so a second write for the same
        /// slot breaks the UNIQUE constraint and throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateOrInsertStock(object shop, int slot, ItemStack stack)
        {
            BlockPos pos = shop switch
            {
                BlockEntityBehavior b => b.Blockentity?.Pos,
                BlockEntity e => e.Pos,
                _ => null
            };
            if (pos == null) throw new ArgumentException("shop is not a block entity");
            using var conn = GetConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO Products (X, Y, Z, StallSlot, Item, Qty) VALUES (@X, @Y, @Z, @S, @I, @Q)";
            cmd.Parameters.AddWithValue("@X", pos.X);
            cmd.Parameters.AddWithValue("@Y", pos.Y);
            cmd.Parameters.AddWithValue("@Z", pos.Z);
            cmd.Parameters.AddWithValue("@S", slot);
            cmd.Parameters.AddWithValue("@I", stack?.Collectible?.Code?.ToString() ?? "");
            cmd.Parameters.AddWithValue("@Q", stack?.StackSize ?? 0);
            cmd.ExecuteNonQuery();
        }
    }
}
