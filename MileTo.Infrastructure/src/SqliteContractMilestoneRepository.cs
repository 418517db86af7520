/*
 * Stores contract milestones as JSON in contract_milestones, with id, contract id and milestone
 * code copied into columns. SaveAsync inserts a new milestone or overwrites the one with the same
 * id, GetByContractAsync rebuilds a contract's milestones from their JSON, and DeleteAsync removes
 * one by id. Each call opens and disposes its own connection on the stored path.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

#nullable enable
namespace MileTo.Infrastructure;

/// <summary>SQLite-backed contract milestone store.</summary>
public sealed class SqliteContractMilestoneRepository : IContractMilestoneRepository
{
    private readonly string _db;
    /// <summary>
    /// A null path fails here instead of at the first query.
    /// </summary>
    public SqliteContractMilestoneRepository(string databasePath)
        => _db = databasePath ?? throw new ArgumentNullException(nameof(databasePath));

    public async Task SaveAsync(ContractMilestone milestone, CancellationToken ct = default)
    {
        using var c = ProfessionalDbHelpers.Open(_db);
        using var cmd = c.CreateCommand();
        // ON CONFLICT(id) needs a unique key on id. Saving an existing id replaces its contract,
        // code and JSON, so a changed code or contract overwrites the old values instead of adding
        // a row.
        cmd.CommandText = """
            INSERT INTO contract_milestones (id, contract_id, code, json_data)
            VALUES ($id, $cid, $code, $json)
            ON CONFLICT(id) DO UPDATE SET contract_id=excluded.contract_id, code=excluded.code, json_data=excluded.json_data;
            """;
        cmd.Parameters.AddWithValue("$id", milestone.Id);
        cmd.Parameters.AddWithValue("$cid", milestone.ContractId.Value);
        cmd.Parameters.AddWithValue("$code", milestone.Code);
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(milestone, ProfessionalDbHelpers.JsonOptions));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<List<ContractMilestone>> GetByContractAsync(ContractId contractId, CancellationToken ct = default)
    {
        using var c = ProfessionalDbHelpers.Open(_db);
        using var cmd = c.CreateCommand();
        // No ORDER BY, so milestones come back in whatever order SQLite returns the rows, not
        // sorted by code.
        cmd.CommandText = "SELECT json_data FROM contract_milestones WHERE contract_id=$cid;";
        cmd.Parameters.AddWithValue("$cid", contractId.Value);
        var list = new List<ContractMilestone>();
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var obj = JsonSerializer.Deserialize<ContractMilestone>(r.GetString(0), ProfessionalDbHelpers.JsonOptions);
            // Null results from deserialization are skipped, so the list can be shorter than the
            // number of matching rows.
            if (obj is not null) list.Add(obj);
        }
        return list;
    }

    /// <summary>
    /// An id that matches no row deletes nothing and raises no error.
    /// </summary>
    public async Task DeleteAsync(string milestoneId, CancellationToken ct = default)
    {
        using var c = ProfessionalDbHelpers.Open(_db);
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM contract_milestones WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", milestoneId);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
