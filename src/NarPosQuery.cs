using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Selnevan.Bridge
{
    internal sealed class SqlNarPosQuery : INarPosQuery
    {
        private readonly string connection;

        internal SqlNarPosQuery(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException("value");
            }
            connection = value;
        }

        public IList<NarPosRow> ClosedAfter(long idFloor, int top, int timeoutMilliseconds)
        {
            List<NarPosRow> rows = new List<NarPosRow>();
            using (SqlConnection sql = new SqlConnection(connection))
            {
                sql.Open();
                // Only paid tickets strictly above the floor are read, in ascending Id order. The
                // date and total come back as text so no client-side rounding or culture is
                // applied.
                const string query = "SELECT TOP (@top) t.Id, t.TicketNumber, CONVERT(varchar(19), t.LastPaymentDate, 126) AS PaidAtLocal, CONVERT(varchar(13), t.TotalAmount) AS GrossTotal FROM dbo.Tickets t WHERE t.Id > @floor AND t.IsPaid = 1 ORDER BY t.Id";
                using (SqlCommand command = new SqlCommand(query, sql))
                {
                    // Milliseconds convert to whole seconds with a minimum of 5. For example, 2500
                    // ms becomes 5 seconds and 12000 ms becomes 12 seconds.
                    command.CommandTimeout = Math.Max(5, timeoutMilliseconds / 1000);
                    command.Parameters.Add("@top", SqlDbType.Int).Value = top;
                    command.Parameters.Add("@floor", SqlDbType.BigInt).Value = idFloor;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows.Add(new NarPosRow(
                                Convert.ToInt64(reader["Id"]),
                                (string)reader["TicketNumber"],
                                (string)reader["PaidAtLocal"],
                                (string)reader["GrossTotal"]));
                        }
                    }
                }
            }
            return rows;
        }

        public IList<NarPosLineRow> LinesFor(long ticketId, int timeoutMilliseconds)
        {
            List<NarPosLineRow> rows = new List<NarPosLineRow>();
            using (SqlConnection sql = new SqlConnection(connection))
            {
                sql.Open();
                // Voided and gifted items are excluded. Rows with the same item, name and price
                // are merged. Amounts are in minor units: price 2.345 gives UnitMinor 235, and
                // each line total is rounded to cents before scaling.
                const string query = "SELECT ti.MenuItemId, ti.MenuItemName, CONVERT(varchar(24), SUM(ti.Quantity)) AS Qty, CONVERT(bigint, ROUND(ti.Price*100,0)) AS UnitMinor, CONVERT(bigint, ROUND(CONVERT(decimal(16,2), SUM(ti.Price*ti.Quantity))*100,0)) AS LineMinor FROM dbo.TicketItems ti WHERE ti.TicketId=@id AND ti.Voided=0 AND ti.Gifted=0 GROUP BY ti.MenuItemId, ti.MenuItemName, ti.Price ORDER BY ti.MenuItemId, ti.Price";
                using (SqlCommand command = new SqlCommand(query, sql))
                {
                    command.CommandTimeout = Math.Max(5, timeoutMilliseconds / 1000);
                    command.Parameters.Add("@id", SqlDbType.BigInt).Value = ticketId;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows.Add(new NarPosLineRow(
                                Convert.ToInt64(reader["MenuItemId"]),
                                (string)reader["MenuItemName"],
                                (string)reader["Qty"],
                                Convert.ToInt64(reader["UnitMinor"]),
                                Convert.ToInt64(reader["LineMinor"])));
                        }
                    }
                }
            }
            return rows;
        }

        public long OpenFloor(int timeoutMilliseconds)
        {
            using (SqlConnection sql = new SqlConnection(connection))
            {
                sql.Open();
                const string query = "SELECT MIN(Id) FROM dbo.Tickets WHERE IsPaid = 0";
                using (SqlCommand command = new SqlCommand(query, sql))
                {
                    command.CommandTimeout = Math.Max(5, timeoutMilliseconds / 1000);
                    object value = command.ExecuteScalar();
                    // With no unpaid ticket, the method returns long.MaxValue so the open floor
                    // never limits reading.
                    return value == null || value == DBNull.Value ? long.MaxValue : Convert.ToInt64(value);
                }
            }
        }
    }

    /// <summary>
    /// Keeps the newest and previous checkpoints in a single line "sbnp1 count floor prevCount
    /// prevFloor". The file is loaded lazily, once.
    /// </summary>
    internal sealed class DurableNarPosCheckpoints : INarPosCheckpointStore
    {
        private readonly string path;
        private NarPosCheckpoint newest;
        private NarPosCheckpoint previous;
        private bool loaded;
        private readonly object gate = new object();

        internal DurableNarPosCheckpoints(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }
            this.path = path;
        }

        private void Load()
        {
            if (loaded)
            {
                return;
            }
            if (System.IO.File.Exists(path))
            {
                string[] parts = System.IO.File.ReadAllText(path).Trim().Split(new char[] { ' ' });
                // A malformed file throws rather than resetting the position. A missing file means
                // no checkpoint.
                if (parts.Length != 5 || parts[0] != "sbnp1")
                {
                    throw new System.IO.IOException("NARPOS_CURSOR_STORE");
                }
                long count = long.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                long floor = long.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                long previousCount = long.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture);
                long previousFloor = long.Parse(parts[4], System.Globalization.CultureInfo.InvariantCulture);
                newest = new NarPosCheckpoint(count, floor);
                // A previous count of -1 means there is no previous checkpoint.
                previous = previousCount < 0 ? null : new NarPosCheckpoint(previousCount, previousFloor);
            }
            loaded = true;
        }

        public NarPosCheckpoint ReadNewest()
        {
            lock (gate)
            {
                Load();
                return newest;
            }
        }

        public NarPosCheckpoint ReadPrevious()
        {
            lock (gate)
            {
                Load();
                return previous;
            }
        }

        public void Advance(NarPosCheckpoint value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            lock (gate)
            {
                Load();
                NarPosCheckpoint old = newest;
                string line = "sbnp1 " + value.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + value.IdFloor.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + (old == null ? "-1 0" : old.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + old.IdFloor.ToString(System.Globalization.CultureInfo.InvariantCulture));
                string temp = path + ".tmp";
                // The new line is written and flushed to disk in a temp file, then swapped in, so
                // a crash leaves either the old file or the new one.
                using (System.IO.FileStream stream = new System.IO.FileStream(temp, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    byte[] bytes = System.Text.Encoding.ASCII.GetBytes(line);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Replace(temp, path, null);
                }
                else
                {
                    System.IO.File.Move(temp, path);
                }
                // The in-memory state changes only after the file swap succeeds, so a failed write
                // keeps the old checkpoints.
                previous = old;
                newest = value;
            }
        }
    }
}
