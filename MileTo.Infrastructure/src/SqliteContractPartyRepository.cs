/*
 * Keeps contract parties in a SQLite table, where each row holds the id, contract id and role as
 * columns next to a JSON copy of the whole party. Every method opens and disposes its own
 * connection, and reads rebuild parties from the JSON alone.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

public sealed class SqliteContractPartyRepository : IContractPartyRepository
{
    private readonly string _db;

    public SqliteContractPartyRepository(string databasePath) => _db = databasePath ?? throw new ArgumentNullException(nameof(databasePath));

    public async Task SaveAsync(ContractParty party, CancellationToken ct = default)
    {
        await using var c = ProfessionalDbHelpers.Open(_db);
        await using var cmd = c.CreateCommand();
        // This is an upsert keyed on id: saving a party whose id already exists overwrites its
        // columns rather than failing or adding a row.
        cmd.CommandText = @"
            INSERT INTO contract_parties (id, contract_id, role, json_data)
            VALUES ($id, $cid, $role, $json)
            ON CONFLICT(id) DO UPDATE SET contract_id=excluded.contract_id, role=excluded.role, json_data=excluded.json_data;";
        cmd.Parameters.AddWithValue("$id", party.Id);
        cmd.Parameters.AddWithValue("$cid", party.ContractId.Value);
        // The role is stored as the enum's integer value, so reordering the enum's members would
        // change what existing rows mean.
        cmd.Parameters.AddWithValue("$role", (int)party.Role);
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(party, ProfessionalDbHelpers.JsonOptions));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<List<ContractParty>> GetByContractAsync(ContractId contractId, CancellationToken ct = default)
    {
        await using var c = ProfessionalDbHelpers.Open(_db);
        await using var cmd = c.CreateCommand();
        // There is no ORDER BY, so the order of the returned list is not defined.
        cmd.CommandText = "SELECT json_data FROM contract_parties WHERE contract_id=$cid;";
        cmd.Parameters.AddWithValue("$cid", contractId.Value);
        var list = new List<ContractParty>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var d = JsonSerializer.Deserialize<ContractParty>(r.GetString(0), ProfessionalDbHelpers.JsonOptions);
            // A row whose JSON is the literal null deserializes to null and is dropped.
            if (d != null)
            {
                list.Add(d);
            }
        }

        return list;
    }

    public async Task DeleteAsync(string partyId, CancellationToken ct = default)
    {
        await using var c = ProfessionalDbHelpers.Open(_db);
        await using var cmd = c.CreateCommand();
        // Deleting an id with no row affects nothing and does not throw.
        cmd.CommandText = "DELETE FROM contract_parties WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", partyId);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
