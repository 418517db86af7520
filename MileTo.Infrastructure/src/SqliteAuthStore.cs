/*
 * Keeps user accounts (hashed PINs, roles, active flags, failed-login counters and lockouts) and
 * an admin audit log in a local SQLite database. Every public method opens its own connection
 * through CreateConnection, runs one statement and disposes it, so the only shared state is the
 * connection string fixed at construction. Both constructors call EnsureSchema first, so both
 * tables exist before any query runs. Timestamps written by .NET use the round-trip "O" format,
 * and ParseStoredDate reads them back; lock times that SQLite writes itself come back without an
 * offset and also pass through ParseStoredDate.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

public sealed class SqliteAuthStore : IDisposable
{
    /// <summary>
    /// Set once by a constructor and never changed; each operation opens a fresh connection with
    /// it.
    /// </summary>
    private readonly string _connectionString;

    public SqliteAuthStore()
    {
        var localAppData = ProductPaths.GetLocalAppDataRoot();
        // SQLite creates a missing database file but not its missing folders, so the folder must
        // exist before the first connection opens.
        Directory.CreateDirectory(localAppData);
        _connectionString = $"Data Source={ProductPaths.AuthDatabaseFile()}";
        EnsureSchema();
    }

    /// <summary>
    /// Uses the given connection string in place of the product database path, and still ensures
    /// the schema.
    /// </summary>
    internal SqliteAuthStore(string connectionString)
    {
        _connectionString = connectionString;
        EnsureSchema();
    }

    /// <summary>
    /// CREATE TABLE IF NOT EXISTS makes this safe to run on every construction without touching
    /// existing rows. It never alters a table that already exists, so a column added here will not
    /// appear in an older database file.
    /// </summary>
    private void EnsureSchema()
    {
        using var conn = CreateConnection();

        // Email is UNIQUE under SQLite's default case-sensitive comparison, so CreateUser fails on
        // an exact duplicate but accepts one that differs only in letter case. New rows default to
        // role Estimator, active, and zero failed attempts.
        SqliteStoreHelpers.Execute(
            conn,
            null,
            """
            CREATE TABLE IF NOT EXISTS users (
                id TEXT PRIMARY KEY,
                email TEXT NOT NULL UNIQUE,
                pin_hash TEXT NOT NULL,
                display_name TEXT NOT NULL,
                role TEXT NOT NULL DEFAULT 'Estimator',
                is_active INTEGER NOT NULL DEFAULT 1,
                created_at TEXT NOT NULL,
                last_login_at TEXT,
                failed_attempts INTEGER NOT NULL DEFAULT 0,
                locked_until TEXT
            )
            """);

        // Actor and target are stored as plain email text with no link to the users table, so
        // entries remain after a user changes.
        SqliteStoreHelpers.Execute(
            conn,
            null,
            """
            CREATE TABLE IF NOT EXISTS auth_admin_audit (
                id TEXT PRIMARY KEY,
                occurred_at TEXT NOT NULL,
                actor_email TEXT NOT NULL,
                action TEXT NOT NULL,
                target_email TEXT NOT NULL,
                details TEXT NOT NULL
            )
            """);
    }

    /// <summary>
    /// Exact, case-sensitive email match; returns null when no row matches, and the UNIQUE
    /// constraint allows at most one.
    /// </summary>
    public UserAccount? FindByEmail(string email)
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, email, pin_hash, display_name, role, is_active, created_at, last_login_at, failed_attempts, locked_until FROM users WHERE email = @email";
        cmd.Parameters.AddWithValue("@email", email);

        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return MapUser(reader);
    }

    public bool AnyUsersExist()
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(1) FROM users";
        // COUNT always returns exactly one row, so ExecuteScalar has a value to convert even when
        // the table is empty.
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Writes only seven columns. last_login_at and locked_until start NULL and failed_attempts
    /// takes its default of 0, whatever the passed UserAccount holds.
    /// </summary>
    public void CreateUser(UserAccount user)
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO users (id, email, pin_hash, display_name, role, is_active, created_at)
            VALUES (@id, @email, @pin_hash, @display_name, @role, @is_active, @created_at)
            """;

        cmd.Parameters.AddWithValue("@id", user.Id.ToString());
        cmd.Parameters.AddWithValue("@email", user.Email);
        cmd.Parameters.AddWithValue("@pin_hash", user.PinHash);
        cmd.Parameters.AddWithValue("@display_name", user.DisplayName);
        // The enum name is stored as text, and MapUser turns it back with Enum.Parse. Renaming a
        // UserRole member would make existing rows fail to load.
        cmd.Parameters.AddWithValue("@role", user.Role.ToString());
        cmd.Parameters.AddWithValue("@is_active", user.IsActive ? 1 : 0);
        // The invariant "O" string keeps the DateTime Kind, so ParseStoredDate gives back the same
        // value and Kind.
        cmd.Parameters.AddWithValue("@created_at", user.CreatedAt.ToString("O", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<UserAccount> GetAllUsers()
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, email, pin_hash, display_name, role, is_active, created_at, last_login_at, failed_attempts, locked_until
            FROM users
            ORDER BY created_at ASC
            """;

        var users = new List<UserAccount>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            users.Add(MapUser(reader));
        }

        return users;
    }

    /// <summary>
    /// Ids are stored as Guid.ToString() text, and the lookup formats the key the same way, so the
    /// two strings compare equal.
    /// </summary>
    public UserAccount? FindById(Guid userId)
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, email, pin_hash, display_name, role, is_active, created_at, last_login_at, failed_attempts, locked_until
            FROM users
            WHERE id = @id
            """;
        cmd.Parameters.AddWithValue("@id", userId.ToString());

        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return MapUser(reader);
    }

    public bool EmailExists(string email)
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(1) FROM users WHERE email = @email";
        cmd.Parameters.AddWithValue("@email", email);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Returns false only when no user has that id. A row set to the role it already had still
    /// counts as changed.
    /// </summary>
    public bool UpdateUserRole(Guid userId, UserRole role)
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE users SET role = @role WHERE id = @id";
        cmd.Parameters.AddWithValue("@role", role.ToString());
        cmd.Parameters.AddWithValue("@id", userId.ToString());
        return cmd.ExecuteNonQuery() > 0;
    }

    public bool UpdateUserActive(Guid userId, bool isActive)
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE users SET is_active = @is_active WHERE id = @id";
        cmd.Parameters.AddWithValue("@is_active", isActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@id", userId.ToString());
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Also clears the failure counter and any lock, so a user whose PIN was just reset is not left
    /// locked out.
    /// </summary>
    public bool UpdateUserPin(Guid userId, string pinHash)
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE users
            SET pin_hash = @pin_hash, failed_attempts = 0, locked_until = NULL
            WHERE id = @id
            """;
        cmd.Parameters.AddWithValue("@pin_hash", pinHash);
        cmd.Parameters.AddWithValue("@id", userId.ToString());
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// An email that matches no user updates no row and raises no error.
    /// </summary>
    public void RecordFailedAttempt(string email)
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        // The CASE reads failed_attempts before this update applies, hence the +1. The fifth
        // failure sets a lock 15 minutes ahead in local time, as AuthService compares it, and further failures push it
        // forward again. Below five, any earlier lock is kept.
        cmd.CommandText = """
            UPDATE users
            SET failed_attempts = failed_attempts + 1,
                locked_until = CASE WHEN failed_attempts + 1 >= 5 THEN datetime('now', 'localtime', '+15 minutes') ELSE locked_until END
            WHERE email = @email
            """;
        cmd.Parameters.AddWithValue("@email", email);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Same reset as UnlockUser, but keyed by email and with no result to say whether a row
    /// matched.
    /// </summary>
    public void ResetFailedAttempts(string email)
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE users SET failed_attempts = 0, locked_until = NULL WHERE email = @email";
        cmd.Parameters.AddWithValue("@email", email);
        cmd.ExecuteNonQuery();
    }

    public void UpdateLastLogin(string email)
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE users SET last_login_at = @now WHERE email = @email";
        // "O" is a fixed, culture-independent format, so no culture argument is needed here.
        cmd.Parameters.AddWithValue("@now", AppClock.Now.ToString("O"));
        cmd.Parameters.AddWithValue("@email", email);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns true when a user with that id exists, whether or not it was locked.
    /// </summary>
    public bool UnlockUser(Guid userId)
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE users
            SET failed_attempts = 0, locked_until = NULL
            WHERE id = @id
            """;
        cmd.Parameters.AddWithValue("@id", userId.ToString());
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Null actor, target or details are stored as empty strings so the NOT NULL columns accept
    /// them.
    /// </summary>
    public void AppendAdminAudit(string actorEmail, string action, string targetEmail, string details)
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO auth_admin_audit (id, occurred_at, actor_email, action, target_email, details)
            VALUES (@id, @occurred_at, @actor_email, @action, @target_email, @details)
            """;
        // A new Guid for each entry gives every audit row its own key.
        cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("@occurred_at", AppClock.Now.ToString("O"));
        cmd.Parameters.AddWithValue("@actor_email", actorEmail ?? "");
        cmd.Parameters.AddWithValue("@action", action);
        cmd.Parameters.AddWithValue("@target_email", targetEmail ?? "");
        cmd.Parameters.AddWithValue("@details", details ?? "");
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<AuthAdminAuditEntry> GetRecentAdminAudit(int limit = 50)
    {
        using var conn = CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, occurred_at, actor_email, action, target_email, details
            FROM auth_admin_audit
            ORDER BY occurred_at DESC
            LIMIT @limit
            """;
        // Clamps the limit to at least 1, because SQLite treats a negative LIMIT as no limit. For
        // example, 0 or -5 becomes 1.
        cmd.Parameters.AddWithValue("@limit", Math.Max(1, limit));

        var result = new List<AuthAdminAuditEntry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Rows come newest first by comparing occurred_at text. Each column is converted with
            // ToString, so a value of another storage type still becomes a string.
            result.Add(new AuthAdminAuditEntry(
                Guid.Parse(reader["id"].ToString()!),
                ParseStoredDate(reader["occurred_at"].ToString()!),
                reader["actor_email"].ToString() ?? "",
                reader["action"].ToString() ?? "",
                reader["target_email"].ToString() ?? "",
                reader["details"].ToString() ?? ""));
        }

        return result;
    }

    /// <summary>
    /// RoundtripKind keeps what the text encodes: a trailing "Z" gives a Utc value, an offset gives
    /// a Local value converted to local time, and no zone gives Unspecified.
    /// </summary>
    private static DateTime ParseStoredDate(string value)
    {
        return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    /// <summary>
    /// Returns an already open connection that the caller owns and must dispose. Every caller here
    /// does so with using.
    /// </summary>
    private SqliteConnection CreateConnection()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Expects the reader to be positioned on a row. The direct string casts rely on the NOT NULL
    /// columns. The nullable dates come back as DBNull when empty, fail the is string test, and map
    /// to null. An empty locked_until string also counts as no lock.
    /// </summary>
    private static UserAccount MapUser(SqliteDataReader reader)
    {
        return new UserAccount
        {
            Id = Guid.Parse((string)reader["id"]),
            Email = (string)reader["email"],
            PinHash = (string)reader["pin_hash"],
            DisplayName = (string)reader["display_name"],
            Role = Enum.Parse<UserRole>((string)reader["role"]),
            IsActive = Convert.ToInt32(reader["is_active"]) == 1,
            CreatedAt = ParseStoredDate((string)reader["created_at"]),
            LastLoginAt = reader["last_login_at"] is string last ? ParseStoredDate(last) : null,
            FailedAttempts = Convert.ToInt32(reader["failed_attempts"]),
            LockedUntil = reader["locked_until"] is string lockedUntil && lockedUntil.Length > 0
                ? ParseStoredDate(lockedUntil)
                : null
        };
    }

    public void Dispose()
    {
        // SqliteAuthStore uses connection-per-operation pattern.
        // No persistent connection to dispose; method exists for API symmetry.
    }
}
