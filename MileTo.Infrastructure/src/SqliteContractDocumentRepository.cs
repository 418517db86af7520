/*
 * Stores contract documents as JSON in contract_documents, with id, contract id and type copied
 * into columns. SaveAsync inserts a new document or overwrites the one with the same id,
 * GetByContractAsync rebuilds all documents for a contract from their JSON, and DeleteAsync
 * removes one by id. Each call opens and disposes its own connection on the stored path.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

#nullable enable
namespace MileTo.Infrastructure;

/// <summary>SQLite-backed contract document store.</summary>
public sealed class SqliteContractDocumentRepository : IContractDocumentRepository
{
    private readonly string _db;
    /// <summary>
    /// A null path fails here instead of at the first query.
    /// </summary>
    public SqliteContractDocumentRepository(string databasePath)
        => _db = databasePath ?? throw new ArgumentNullException(nameof(databasePath));

    public async Task SaveAsync(ContractDocument document, CancellationToken ct = default)
    {
        using var c = ProfessionalDbHelpers.Open(_db);
        using var cmd = c.CreateCommand();
        // ON CONFLICT(id) needs a unique key on id. Saving an existing id replaces its contract,
        // type and JSON, so saving again with a new ContractId moves the document to that
        // contract.
        cmd.CommandText = """
            INSERT INTO contract_documents (id, contract_id, doc_type, json_data)
            VALUES ($id, $cid, $type, $json)
            ON CONFLICT(id) DO UPDATE SET contract_id=excluded.contract_id, doc_type=excluded.doc_type, json_data=excluded.json_data;
            """;
        cmd.Parameters.AddWithValue("$id", document.Id);
        cmd.Parameters.AddWithValue("$cid", document.ContractId.Value);
        cmd.Parameters.AddWithValue("$type", document.DocumentType);
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(document, ProfessionalDbHelpers.JsonOptions));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<List<ContractDocument>> GetByContractAsync(ContractId contractId, CancellationToken ct = default)
    {
        using var c = ProfessionalDbHelpers.Open(_db);
        using var cmd = c.CreateCommand();
        // No ORDER BY, so documents come back in whatever order SQLite returns the rows.
        cmd.CommandText = "SELECT json_data FROM contract_documents WHERE contract_id=$cid;";
        cmd.Parameters.AddWithValue("$cid", contractId.Value);
        var list = new List<ContractDocument>();
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var obj = JsonSerializer.Deserialize<ContractDocument>(r.GetString(0), ProfessionalDbHelpers.JsonOptions);
            // Null results from deserialization are skipped, so the list can be shorter than the
            // number of matching rows.
            if (obj is not null) list.Add(obj);
        }
        return list;
    }

    /// <summary>
    /// An id that matches no row deletes nothing and raises no error.
    /// </summary>
    public async Task DeleteAsync(string documentId, CancellationToken ct = default)
    {
        using var c = ProfessionalDbHelpers.Open(_db);
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM contract_documents WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", documentId);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
