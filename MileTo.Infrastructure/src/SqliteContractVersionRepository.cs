/*
 * Stores contract versions in SQLite, with id, contract id, version number, approval flag and hash
 * as columns next to a JSON copy of the version. Each call opens its own connection. Versions are
 * upserted by id and fetched singly or as a contract's ordered history.
 * GetLatestVersionNumberAsync reads the highest number from the column alone, without
 * deserializing.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

public sealed class SqliteContractVersionRepository : IContractVersionRepository
{
    private readonly string _db;

    public SqliteContractVersionRepository(string databasePath) => _db = databasePath ?? throw new ArgumentNullException(nameof(databasePath));

    public async Task SaveAsync(ContractVersion version, CancellationToken ct = default)
    {
        await using var c = ProfessionalDbHelpers.Open(_db);
        await using var cmd = c.CreateCommand();
        // The upsert is keyed on id only, so this code does not check that version numbers are
        // unique within a contract.
        cmd.CommandText = @"
            INSERT INTO contract_versions (id, contract_id, version_number, is_approved, hash, json_data)
            VALUES ($id, $cid, $vnum, $app, $hash, $json)
            ON CONFLICT(id) DO UPDATE SET contract_id=excluded.contract_id, version_number=excluded.version_number, is_approved=excluded.is_approved, hash=excluded.hash, json_data=excluded.json_data;";
        cmd.Parameters.AddWithValue("$id", version.Id.Value);
        cmd.Parameters.AddWithValue("$cid", version.ContractId.Value);
        cmd.Parameters.AddWithValue("$vnum", version.VersionNumber);
        // The flag is written as 1 or 0 because SQLite has no boolean type.
        cmd.Parameters.AddWithValue("$app", version.IsApproved ? 1 : 0);
        cmd.Parameters.AddWithValue("$hash", version.Hash);
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(version, ProfessionalDbHelpers.JsonOptions));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<ContractVersion?> GetByIdAsync(ContractVersionId id, CancellationToken ct = default)
    {
        await using var c = ProfessionalDbHelpers.Open(_db);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT json_data FROM contract_versions WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", id.Value);
        // Returns null both when no row matches and when json_data is NULL.
        var j = await cmd.ExecuteScalarAsync(ct) as string;
        return j == null ? null : JsonSerializer.Deserialize<ContractVersion>(j, ProfessionalDbHelpers.JsonOptions);
    }

    public async Task<List<ContractVersion>> GetByContractAsync(ContractId contractId, CancellationToken ct = default)
    {
        await using var c = ProfessionalDbHelpers.Open(_db);
        await using var cmd = c.CreateCommand();
        // Ascending order by version_number makes the list run from the lowest version number to
        // the highest.
        cmd.CommandText = "SELECT json_data FROM contract_versions WHERE contract_id=$cid ORDER BY version_number ASC;";
        cmd.Parameters.AddWithValue("$cid", contractId.Value);
        var list = new List<ContractVersion>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var d = JsonSerializer.Deserialize<ContractVersion>(r.GetString(0), ProfessionalDbHelpers.JsonOptions);
            if (d != null)
            {
                list.Add(d);
            }
        }

        return list;
    }

    public async Task<int> GetLatestVersionNumberAsync(ContractId contractId, CancellationToken ct = default)
    {
        await using var c = ProfessionalDbHelpers.Open(_db);
        await using var cmd = c.CreateCommand();
        // MAX over no rows still returns one row holding NULL, which arrives as DBNull.
        cmd.CommandText = "SELECT MAX(version_number) FROM contract_versions WHERE contract_id=$cid;";
        cmd.Parameters.AddWithValue("$cid", contractId.Value);
        var x = await cmd.ExecuteScalarAsync(ct);
        // SQLite integers come back as Int64, hence Convert.ToInt32. Versions 1, 2 and 3 give 3,
        // and a contract with no versions gives 0.
        return x != null && x != DBNull.Value ? Convert.ToInt32(x) : 0;
    }
}
