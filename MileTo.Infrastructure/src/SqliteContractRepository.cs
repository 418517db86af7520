/*
 * Stores contracts in SQLite, with project path, visible number, status and update time as query
 * columns beside the full JSON; reads rebuild contracts from the JSON. Each call opens its own
 * connection. Saves upsert by id, and lookups go by id or by case-insensitive visible number.
 * SearchAsync filters and pages one project's contracts, and GetNextNumberAsync proposes a number
 * from the existing rows.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

public sealed class SqliteContractRepository : IContractRepository
{
    private readonly string _db;

    public SqliteContractRepository(string databasePath) => _db = databasePath ?? throw new ArgumentNullException(nameof(databasePath));

    public async Task SaveAsync(Contract contract, CancellationToken ct = default)
    {
        await using var c = ProfessionalDbHelpers.Open(_db);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO contracts (id, project_path, visible_number, status, updated_utc, json_data)
            VALUES ($id, $proj, $vis, $st, $utc, $json)
            ON CONFLICT(id) DO UPDATE SET project_path=excluded.project_path, visible_number=excluded.visible_number, status=excluded.status, updated_utc=excluded.updated_utc, json_data=excluded.json_data;";
        cmd.Parameters.AddWithValue("$id", contract.Id.Value);
        cmd.Parameters.AddWithValue("$proj", contract.ProjectPath);
        cmd.Parameters.AddWithValue("$vis", contract.VisibleNumber);
        cmd.Parameters.AddWithValue("$st", (int)contract.Status);
        // The "O" format writes a round-trip ISO 8601 string that keeps full precision and the
        // DateTime kind or offset.
        cmd.Parameters.AddWithValue("$utc", contract.ModifiedUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(contract, ProfessionalDbHelpers.JsonOptions));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<Contract?> GetByIdAsync(ContractId id, CancellationToken ct = default)
    {
        await using var c = ProfessionalDbHelpers.Open(_db);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT json_data FROM contracts WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", id.Value);
        // ExecuteScalarAsync gives null when no row matches, and the "as string" cast also turns a
        // NULL column into null; both cases return null.
        var j = await cmd.ExecuteScalarAsync(ct) as string;
        return j == null ? null : JsonSerializer.Deserialize<Contract>(j, ProfessionalDbHelpers.JsonOptions);
    }

    public async Task<Contract?> GetByVisibleNumberAsync(string visibleNumber, CancellationToken ct = default)
    {
        await using var c = ProfessionalDbHelpers.Open(_db);
        await using var cmd = c.CreateCommand();
        // By default, SQLite's lower() folds only ASCII letters, so "ab-1" matches "AB-1" but
        // accented letters must match case exactly. If several rows match, LIMIT 1 returns one of
        // them.
        cmd.CommandText = "SELECT json_data FROM contracts WHERE lower(visible_number)=lower($vis) LIMIT 1;";
        cmd.Parameters.AddWithValue("$vis", visibleNumber);
        var j = await cmd.ExecuteScalarAsync(ct) as string;
        return j == null ? null : JsonSerializer.Deserialize<Contract>(j, ProfessionalDbHelpers.JsonOptions);
    }

    public async Task<List<Contract>> SearchAsync(string projectPath, string text, ContractStatus? status, int skip, int take, CancellationToken ct = default)
    {
        await using var c = ProfessionalDbHelpers.Open(_db);
        await using var cmd = c.CreateCommand();
        // A null $st or an empty $q switches its filter off. The text is matched as a substring of
        // both the visible number and the raw JSON, so it can hit any serialized field, including
        // property names. The characters % and _ in the text act as LIKE wildcards.
        cmd.CommandText = @"SELECT json_data FROM contracts
            WHERE project_path=$proj
              AND ($st IS NULL OR status=$st)
              AND ($q='' OR lower(visible_number) LIKE '%'||lower($q)||'%' OR lower(json_data) LIKE '%'||lower($q)||'%')
            ORDER BY visible_number LIMIT $take OFFSET $skip;";
        cmd.Parameters.AddWithValue("$proj", projectPath);
        cmd.Parameters.AddWithValue("$st", status.HasValue ? (int)status.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("$q", text ?? string.Empty);
        // Paging values are clamped: a take of zero or less becomes 50, and a negative skip
        // becomes 0. So skip -5 with take 0 returns the first 50 rows.
        cmd.Parameters.AddWithValue("$take", take <= 0 ? 50 : take);
        cmd.Parameters.AddWithValue("$skip", Math.Max(0, skip));
        var list = new List<Contract>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var d = JsonSerializer.Deserialize<Contract>(r.GetString(0), ProfessionalDbHelpers.JsonOptions);
            if (d != null)
            {
                list.Add(d);
            }
        }

        return list;
    }

    /// <summary>
    /// The next number is one past the larger of the row count and the highest trailing number in
    /// the project's visible numbers: a project with 3 contracts numbered up to 3 gets 4. Two
    /// concurrent callers can get the same value.
    /// </summary>
    public async Task<int> GetNextNumberAsync(string projectPath, CancellationToken ct = default)
    {
        await using var c = ProfessionalDbHelpers.Open(_db);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT visible_number FROM contracts WHERE project_path=$proj;";
        cmd.Parameters.AddWithValue("$proj", projectPath);
        var count = 0;
        var max = 0;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            count++;
            if (!r.IsDBNull(0))
            {
                // GetValue(0).ToString() reads the value whether the column holds text or an
                // integer.
                max = Math.Max(max, TrailingNumber(r.GetValue(0).ToString() ?? string.Empty));
            }
        }

        // Rows "C-7" and "C-2" give a max of 7 and a count of 2, so the result is 8. Rows "A" and
        // "B" give 0 and 2, so the result is 3.
        return Math.Max(count, max) + 1;
    }

    /// <summary>
    /// Walks back over trailing ASCII digits and parses them, so "OC-012" gives 12. A string with
    /// no trailing digits leaves an empty span and gives 0, as does a digit run too large for int.
    /// </summary>
    private static int TrailingNumber(string s)
    {
        var i = s.Length;
        while (i > 0 && s[i - 1] >= '0' && s[i - 1] <= '9')
        {
            i--;
        }

        return int.TryParse(s.AsSpan(i), out var v) ? v : 0;
    }
}
