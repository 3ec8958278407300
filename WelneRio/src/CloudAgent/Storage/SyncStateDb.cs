/*
 * Keeps the agent's sync state in one SQLite file. There is a key/value table for timestamps and
 * flags, a table of product hashes for change detection, and a queue of entities waiting to be
 * sent. The constructor opens one connection that lives until Dispose, creates the tables, and
 * then, unless told to skip, imports the old JSON files once. Queue items flow Enqueue →
 * DequeuePending → MarkSynced, which the caller invokes only after the cloud confirms, →
 * PurgeOldSynced. Every public method that touches the connection wraps its work in the same lock,
 * because all calls share that one connection.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace WelneRio.CloudAgent;

/// <summary>
/// Almacenamiento local del estado de sync en SQLite (reemplaza los archivos JSON).
/// Gestiona: sync_state, product_hashes, sync_queue — todo en cloud-sync.db.
/// Thread-safe: lock en todas las operaciones.
/// </summary>
public class SyncStateDb : IDisposable
{
    /// <summary>
    /// Lives in a "data" subfolder of the executable directory; the constructor creates that folder
    /// if it is missing.
    /// </summary>
    private static readonly string DefaultDbPath = Path.Combine(AppContext.BaseDirectory, "data", "cloud-sync.db");

    /// <summary>
    /// One connection opened in the constructor and shared by every method until Dispose.
    /// </summary>
    private readonly SqliteConnection _conn;
    private readonly object _lock = new();
    private readonly bool _skipMigration;

    public SyncStateDb() : this(DefaultDbPath) { }

    /// <param name="dbPath">Ruta al archivo SQLite cloud-sync.db.</param>
    /// <param name="skipMigration">
    /// Si es true, no ejecuta la migración desde JSON legado (cloud-sync-state.json /
    /// product-hashes.json). Usar en tests unitarios para aislar del estado persistido
    /// del cloud-agent corriendo en la máquina de despliegue.
    /// </param>
    public SyncStateDb(string dbPath, bool skipMigration = false)
    {
        _skipMigration = skipMigration;
        // For a bare file name, GetDirectoryName returns an empty string, so no folder is created
        // and the file resolves against the working directory.
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        _conn = new SqliteConnection($"Data Source={dbPath}");
        _conn.Open();

        // The tables must exist before the import, because the import reads and writes sync_state.
        Initialize();
        if (!skipMigration)
            MigrateFromJsonIfNeeded();
    }

    private void Initialize()
    {
        using var cmd = _conn.CreateCommand();
        // Every statement uses IF NOT EXISTS, so running this on an existing database is a no-op.
        // The index matches the pending-item queries, which filter on entity_type and synced_at IS
        // NULL.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS sync_state (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS product_hashes (
                codigo TEXT PRIMARY KEY,
                hash TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS sync_queue (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                entity_type TEXT NOT NULL,
                entity_id TEXT NOT NULL,
                action TEXT NOT NULL DEFAULT 'upsert',
                created_at TEXT NOT NULL,
                synced_at TEXT
            );
            CREATE INDEX IF NOT EXISTS idx_sync_queue_pending
                ON sync_queue(entity_type, synced_at);
        """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Migración única: si aún no se migró, importa cloud-sync-state.json y
    /// product-hashes.json al SQLite y renombra los JSON a .bak.
    /// </summary>
    private void MigrateFromJsonIfNeeded()
    {
        // The "migrated" flag is written at the end even when an import step throws, so a failed
        // import is not retried on the next start.
        if (GetState("migrated") == "true") return;

        var jsonPath = Path.Combine(AppContext.BaseDirectory, "cloud-sync-state.json");
        if (File.Exists(jsonPath))
        {
            try
            {
                // LocalSyncState.Load returns defaults when it cannot parse the file, in which
                // case 0 and False are written for the counter and flag below.
                var state = LocalSyncState.Load();
                // The "O" format keeps the DateTimeKind, which GetDateTimeState restores by
                // parsing with RoundtripKind.
                if (state.LastProductSync.HasValue) SetState("LastProductSync", state.LastProductSync.Value.ToString("O"));
                if (state.LastSalesSync.HasValue) SetState("LastSalesSync", state.LastSalesSync.Value.ToString("O"));
                if (state.LastMovementPull.HasValue) SetState("LastMovementPull", state.LastMovementPull.Value.ToString("O"));
                if (state.LastTraspasoPull.HasValue) SetState("LastTraspasoPull", state.LastTraspasoPull.Value.ToString("O"));
                SetState("LastSalesEleventaId", state.LastSalesEleventaId.ToString());
                // bool.ToString writes "True" or "False", which bool.TryParse in GetBoolState
                // accepts.
                SetState("InitialSyncCompleted", state.InitialSyncCompleted.ToString());
                // The rename to .bak runs only if every write above succeeded; the true flag
                // overwrites an existing .bak.
                File.Move(jsonPath, jsonPath + ".bak", true);
            }
            catch { /* Ignorar errores de migración de estado */ }
        }

        // Migrar hashes
        var hashPath = Path.Combine(AppContext.BaseDirectory, "product-hashes.json");
        if (File.Exists(hashPath))
        {
            try
            {
                var json = File.ReadAllText(hashPath);
                var hashes = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (hashes != null)
                {
                    using var tx = _conn.BeginTransaction();
                    foreach (var kvp in hashes)
                        SetHash(kvp.Key, kvp.Value);
                    tx.Commit();
                }
                // Renamed only after the hashes were committed; on any exception the JSON file
                // stays in place.
                File.Move(hashPath, hashPath + ".bak", true);
            }
            catch { /* Ignorar errores de migración de hashes */ }
        }

        SetState("migrated", "true");
    }

    // ==================== SYNC STATE ====================

    public string? GetState(string key)
    {
        lock (_lock)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM sync_state WHERE key = @key";
            cmd.Parameters.AddWithValue("@key", key);
            // ExecuteScalar returns null when no row matches, so a missing key comes back as null.
            return cmd.ExecuteScalar() as string;
        }
    }

    public void SetState(string key, string value)
    {
        lock (_lock)
        {
            using var cmd = _conn.CreateCommand();
            // INSERT OR REPLACE on the primary key makes this an upsert: a second call with the
            // same key replaces the value.
            cmd.CommandText = "INSERT OR REPLACE INTO sync_state (key, value) VALUES (@key, @value)";
            cmd.Parameters.AddWithValue("@key", key);
            cmd.Parameters.AddWithValue("@value", value);
            cmd.ExecuteNonQuery();
        }
    }

    public DateTime? GetDateTimeState(string key)
    {
        var val = GetState(key);
        // Both a missing key and a value that does not parse return null rather than throwing.
        return val != null && DateTime.TryParse(val, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt) ? dt : null;
    }

    public int GetIntState(string key, int defaultValue = 0)
    {
        var val = GetState(key);
        // "42" returns 42; a missing key or "abc" returns defaultValue.
        return val != null && int.TryParse(val, out var i) ? i : defaultValue;
    }

    public bool GetBoolState(string key, bool defaultValue = false)
    {
        var val = GetState(key);
        return val != null && bool.TryParse(val, out var b) ? b : defaultValue;
    }

    // ==================== PRODUCT HASHES ====================

    public string? GetHash(string codigo)
    {
        lock (_lock)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT hash FROM product_hashes WHERE codigo = @codigo";
            cmd.Parameters.AddWithValue("@codigo", codigo);
            return cmd.ExecuteScalar() as string;
        }
    }

    public void SetHash(string codigo, string hash)
    {
        lock (_lock)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "INSERT OR REPLACE INTO product_hashes (codigo, hash) VALUES (@codigo, @hash)";
            cmd.Parameters.AddWithValue("@codigo", codigo);
            cmd.Parameters.AddWithValue("@hash", hash);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A code with no stored hash gets null from GetHash, never equal to newHash, so new products
    /// count as changed. On a change the new hash is stored at once; with "A1" stored and "A1"
    /// passed, it returns false and writes nothing.
    /// </summary>
    public bool HasHashChanged(string codigo, string newHash)
    {
        var current = GetHash(codigo);
        if (current == newHash) return false;
        SetHash(codigo, newHash);
        return true;
    }

    public void PruneHashes(HashSet<string> activeCodes)
    {
        lock (_lock)
        {
            // Codes are collected first so the deletes run only after the reader is disposed at
            // the end of the using block.
            var toRemove = new List<string>();
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "SELECT codigo FROM product_hashes";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var codigo = reader.GetString(0);
                    if (!activeCodes.Contains(codigo)) toRemove.Add(codigo);
                }
            }

            // No transaction is opened when every stored code is still active.
            if (toRemove.Count == 0) return;
            using var tx = _conn.BeginTransaction();
            foreach (var codigo in toRemove)
            {
                using var del = _conn.CreateCommand();
                del.CommandText = "DELETE FROM product_hashes WHERE codigo = @codigo";
                del.Parameters.AddWithValue("@codigo", codigo);
                del.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    public int HashCount
    {
        get
        {
            lock (_lock)
            {
                using var cmd = _conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM product_hashes";
                // COUNT(*) comes back as a 64-bit integer, hence the conversion to int.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }
    }

    // ==================== SYNC QUEUE ====================

    public void Enqueue(string entityType, string entityId, string action = "upsert")
    {
        lock (_lock)
        {
            // Evitar duplicados: saltar si ya hay un registro sin sincronizar del mismo tipo+id
            using var dupCmd = _conn.CreateCommand();
            dupCmd.CommandText = """
                SELECT COUNT(*) FROM sync_queue
                WHERE entity_type = @type AND entity_id = @id AND synced_at IS NULL
                """;
            dupCmd.Parameters.AddWithValue("@type", entityType);
            dupCmd.Parameters.AddWithValue("@id", entityId);
            if (Convert.ToInt32(dupCmd.ExecuteScalar()) > 0) return;

            using var cmd = _conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO sync_queue (entity_type, entity_id, action, created_at)
                VALUES (@type, @id, @action, @created_at)
                """;
            cmd.Parameters.AddWithValue("@type", entityType);
            cmd.Parameters.AddWithValue("@id", entityId);
            cmd.Parameters.AddWithValue("@action", action);
            // The UTC round-trip string lets PurgeOldSynced compare created_at as text, because
            // strings in this format sort in time order.
            cmd.Parameters.AddWithValue("@created_at", DateTime.UtcNow.ToString("O"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Dequeue pending items up to <paramref name="limit"/>.
    /// Returns (id, entityId, action) so caller can mark them synced individually.
    /// </summary>
    public List<(long Id, string EntityId, string Action)> DequeuePending(string entityType, int limit = 500)
    {
        lock (_lock)
        {
            var items = new List<(long, string, string)>();
            using var cmd = _conn.CreateCommand();
            // Reads only; rows stay pending, so repeated calls return the same oldest-first items
            // until MarkSynced stamps them. SQLite treats a negative LIMIT as no limit.
            cmd.CommandText = $"""
                SELECT id, entity_id, action FROM sync_queue
                WHERE entity_type = @type AND synced_at IS NULL
                ORDER BY id ASC
                LIMIT {limit}
                """;
            cmd.Parameters.AddWithValue("@type", entityType);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                items.Add((reader.GetInt64(0), reader.GetString(1), reader.GetString(2)));

            return items;
        }
    }

    /// <summary>
    /// Marca items como sincronizados. Se llama SOLO después de que el cloud confirma recepción.
    /// </summary>
    public void MarkSynced(IEnumerable<long> queueIds)
    {
        lock (_lock)
        {
            // An empty sequence joins to an empty string and returns early; otherwise the ids form
            // a comma list of integers, for example "3,4,9".
            var ids = string.Join(",", queueIds);
            if (string.IsNullOrEmpty(ids)) return;

            using var cmd = _conn.CreateCommand();
            cmd.CommandText = $"UPDATE sync_queue SET synced_at = @now WHERE id IN ({ids})";
            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Elimina registros sincronizados más viejos que <paramref name="daysOld"/> días.
    /// </summary>
    public void PurgeOldSynced(int daysOld = 7)
    {
        lock (_lock)
        {
            using var cmd = _conn.CreateCommand();
            // Age is measured from created_at, not synced_at. With daysOld = 7, synced rows
            // created more than seven days ago are deleted, and pending rows are never removed.
            cmd.CommandText = """
                DELETE FROM sync_queue
                WHERE synced_at IS NOT NULL
                  AND created_at < @cutoff
                """;
            cmd.Parameters.AddWithValue("@cutoff", DateTime.UtcNow.AddDays(-daysOld).ToString("O"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Retorna el conteo de items pendientes por tipo.
    /// </summary>
    public int PendingCount(string? entityType = null)
    {
        lock (_lock)
        {
            using var cmd = _conn.CreateCommand();
            // A null type counts pending rows across all entity types.
            if (entityType != null)
            {
                cmd.CommandText = "SELECT COUNT(*) FROM sync_queue WHERE entity_type = @type AND synced_at IS NULL";
                cmd.Parameters.AddWithValue("@type", entityType);
            }
            else
            {
                cmd.CommandText = "SELECT COUNT(*) FROM sync_queue WHERE synced_at IS NULL";
            }
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }

    public void Dispose()
    {
        // Closes the shared connection; any later call on this instance fails when it uses the
        // connection.
        _conn?.Dispose();
    }
}
