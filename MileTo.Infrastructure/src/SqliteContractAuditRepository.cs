/*
 * Appends contract audit events to contract_audit and reads them back per contract. Each call
 * opens a connection on the stored path through ProfessionalDbHelpers.Open. The whole event is
 * serialized into json_data, and a few of its fields are copied into columns for filtering and
 * ordering. Reads rebuild events from the JSON alone.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

#nullable enable
namespace MileTo.Infrastructure;

/// <summary>SQLite-backed append-only contract audit store.</summary>
public sealed class SqliteContractAuditRepository : IContractAuditRepository
{
    private readonly string _db;
    /// <summary>
    /// A null path fails here instead of at the first query.
    /// </summary>
    public SqliteContractAuditRepository(string databasePath)
        => _db = databasePath ?? throw new ArgumentNullException(nameof(databasePath));

    /// <summary>
    /// Plain insert with no conflict clause. No method in this class updates or deletes audit rows.
    /// </summary>
    public async Task RecordAsync(ContractAuditEvent evt, CancellationToken ct = default)
    {
        using var c = ProfessionalDbHelpers.Open(_db);
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            INSERT INTO contract_audit (id, contract_id, action, actor, utc_ts, json_data)
            VALUES ($id, $cid, $act, $actor, $ts, $json);
            """;
        cmd.Parameters.AddWithValue("$id", evt.Id);
        cmd.Parameters.AddWithValue("$cid", evt.ContractId.Value);
        cmd.Parameters.AddWithValue("$act", evt.Action);
        cmd.Parameters.AddWithValue("$actor", evt.Actor);
        // The "O" string makes the ORDER BY on utc_ts in GetByContractAsync a text comparison of
        // these timestamps.
        cmd.Parameters.AddWithValue("$ts", evt.TimestampUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(evt, ProfessionalDbHelpers.JsonOptions));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Newest first. The limit is passed through unchanged, so a negative value returns every row.
    /// </summary>
    public async Task<List<ContractAuditEvent>> GetByContractAsync(ContractId contractId, int limit = 100, CancellationToken ct = default)
    {
        using var c = ProfessionalDbHelpers.Open(_db);
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT json_data FROM contract_audit WHERE contract_id=$cid ORDER BY utc_ts DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$cid", contractId.Value);
        cmd.Parameters.AddWithValue("$limit", limit);
        var list = new List<ContractAuditEvent>();
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var obj = JsonSerializer.Deserialize<ContractAuditEvent>(r.GetString(0), ProfessionalDbHelpers.JsonOptions);
            // Rows whose JSON deserializes to null are skipped, so the list can be shorter than
            // the number of matching rows.
            if (obj is not null) list.Add(obj);
        }
        return list;
    }
}
