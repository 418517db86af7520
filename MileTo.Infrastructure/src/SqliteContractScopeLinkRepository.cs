/*
 * Stores links between a contract and a scope item in SQLite. The id, contract id, scope type and
 * reference id are columns beside a JSON copy of the link. Each call opens its own connection.
 * Links are upserted by id, listed per contract from their JSON, and deleted by id.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

public sealed class SqliteContractScopeLinkRepository : IContractScopeLinkRepository
{
    private readonly string _db;

    public SqliteContractScopeLinkRepository(string databasePath) => _db = databasePath ?? throw new ArgumentNullException(nameof(databasePath));

    public async Task SaveAsync(ContractScopeLink link, CancellationToken ct = default)
    {
        await using var c = ProfessionalDbHelpers.Open(_db);
        await using var cmd = c.CreateCommand();
        // Re-saving a link with an existing id overwrites all its columns instead of adding a
        // second row.
        cmd.CommandText = @"
            INSERT INTO contract_scope_links (id, contract_id, scope_type, ref_id, json_data)
            VALUES ($id, $cid, $type, $ref, $json)
            ON CONFLICT(id) DO UPDATE SET contract_id=excluded.contract_id, scope_type=excluded.scope_type, ref_id=excluded.ref_id, json_data=excluded.json_data;";
        cmd.Parameters.AddWithValue("$id", link.Id);
        cmd.Parameters.AddWithValue("$cid", link.ContractId.Value);
        // Scope type and reference id get their own columns, although the queries in this class
        // filter only on contract_id and id.
        cmd.Parameters.AddWithValue("$type", link.ScopeType);
        cmd.Parameters.AddWithValue("$ref", link.ReferenceId);
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(link, ProfessionalDbHelpers.JsonOptions));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<List<ContractScopeLink>> GetByContractAsync(ContractId contractId, CancellationToken ct = default)
    {
        await using var c = ProfessionalDbHelpers.Open(_db);
        await using var cmd = c.CreateCommand();
        // There is no ORDER BY, so the list order is not defined.
        cmd.CommandText = "SELECT json_data FROM contract_scope_links WHERE contract_id=$cid;";
        cmd.Parameters.AddWithValue("$cid", contractId.Value);
        var list = new List<ContractScopeLink>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var d = JsonSerializer.Deserialize<ContractScopeLink>(r.GetString(0), ProfessionalDbHelpers.JsonOptions);
            // Rows whose JSON is the literal null are skipped.
            if (d != null)
            {
                list.Add(d);
            }
        }

        return list;
    }

    public async Task DeleteAsync(string linkId, CancellationToken ct = default)
    {
        await using var c = ProfessionalDbHelpers.Open(_db);
        await using var cmd = c.CreateCommand();
        // An unknown id deletes nothing and raises no error.
        cmd.CommandText = "DELETE FROM contract_scope_links WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", linkId);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
