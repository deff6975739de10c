/*
 * Keeps three kinds of settings in a local SQLite file: AI provider configs, saved database
 * connections and uploaded assistance documents. Dapper maps rows into private record classes,
 * which are then turned into the core model types. Every public method first awaits
 * EnsureInitializedAsync, then opens its own short-lived connection. Guids are stored as text,
 * booleans as 0/1 integers, enums as their integer values and timestamps as round-trip "O"
 * strings, and the getters convert each back. Provider and connection saves check for an existing
 * Id to choose UPDATE or INSERT, while documents use INSERT OR REPLACE.
 */
using System.Text;
using System.Text.Json;
using Dapper;
using CyroDex.Core.Enums;
using CyroDex.Core.Interfaces;
using CyroDex.Core.Models;
using Microsoft.Data.Sqlite;

namespace CyroDex.Data.Services;

/// <summary>
/// Stores settings in a SQLite file under LocalApplicationData\CyroDex. The schema is created
/// lazily on the first call of any public method. API keys and passwords go through EncryptString
/// and DecryptString on their way in and out.
/// </summary>
public class SettingsService : ISettingsService
{
    /// <summary>
    /// Full path of the database file, fixed once by the constructor.
    /// </summary>
    private readonly string _dbPath;
    private readonly string _connectionString;
    /// <summary>
    /// Set only after the schema script succeeds, so a failed first attempt is retried on the next
    /// call.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Builds the path to the database file without touching the database; the file itself is
    /// created by SQLite when the first connection opens.
    /// </summary>
    public SettingsService()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var folder = Path.Combine(appData, "CyroDex");
        // SQLite creates a missing file but not a missing folder, so the folder must exist first;
        // the call does nothing if it is already there.
        Directory.CreateDirectory(folder);
        _dbPath = Path.Combine(folder, "settings.db");
        _connectionString = $"Data Source={_dbPath}";
    }

    /// <summary>
    /// Every public method awaits this before it opens its own connection.
    /// </summary>
    private async Task EnsureInitializedAsync()
    {
        if (_initialized) return;

        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        // IF NOT EXISTS makes the script harmless on a file that already holds the tables, so each
        // new instance can run it once.
        await connection.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS AiProviders (
                Id TEXT PRIMARY KEY,
                ProviderType INTEGER NOT NULL,
                ApiKey TEXT,
                Endpoint TEXT,
                ModelId TEXT,
                IsActive INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS DatabaseConnections (
                Id TEXT PRIMARY KEY,
                Name TEXT NOT NULL,
                DatabaseType INTEGER NOT NULL,
                Server TEXT,
                Port INTEGER,
                DatabaseName TEXT,
                Username TEXT,
                Password TEXT,
                UseIntegratedSecurity INTEGER NOT NULL DEFAULT 0,
                IsSource INTEGER NOT NULL DEFAULT 1,
                CreatedAt TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS AssistanceDocuments (
                Id TEXT PRIMARY KEY,
                FileName TEXT NOT NULL,
                FileType TEXT,
                FileSizeBytes INTEGER,
                Content TEXT,
                DocumentType INTEGER,
                IsSource INTEGER NOT NULL DEFAULT 1,
                UploadedAt TEXT NOT NULL,
                Summary TEXT
            );
        ");

        _initialized = true;
    }

    /// <summary>
    /// Returns all providers, newest first, with the stored key decoded back to plain text.
    /// </summary>
    public async Task<List<AiProviderConfig>> GetAiProvidersAsync()
    {
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        // SELECT * relies on the column names matching the AiProviderRecord property names for
        // Dapper's mapping.
        var rows = await connection.QueryAsync<AiProviderRecord>(
            "SELECT * FROM AiProviders ORDER BY CreatedAt DESC");

        // Null Endpoint and ModelId become empty strings, and any IsActive value other than 1
        // reads as false.
        return rows.Select(r => new AiProviderConfig
        {
            Id = Guid.Parse(r.Id),
            ProviderType = (AiProviderType)r.ProviderType,
            ApiKey = DecryptString(r.ApiKey),
            Endpoint = r.Endpoint ?? string.Empty,
            ModelId = r.ModelId ?? string.Empty,
            IsActive = r.IsActive == 1,
            CreatedAt = DateTime.Parse(r.CreatedAt)
        }).ToList();
    }

    /// <summary>
    /// Upserts by Id: a COUNT of the matching rows decides between UPDATE and INSERT.
    /// </summary>
    public async Task SaveAiProviderAsync(AiProviderConfig config)
    {
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var existing = await connection.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM AiProviders WHERE Id = @Id",
            new { Id = config.Id.ToString() });

        if (existing > 0)
        {
            // CreatedAt is left out of the UPDATE, so an edited provider keeps its first creation
            // time and its place in the newest-first list.
            await connection.ExecuteAsync(@"
                UPDATE AiProviders SET
                    ProviderType = @ProviderType,
                    ApiKey = @ApiKey,
                    Endpoint = @Endpoint,
                    ModelId = @ModelId,
                    IsActive = @IsActive
                WHERE Id = @Id",
                new
                {
                    Id = config.Id.ToString(),
                    ProviderType = (int)config.ProviderType,
                    ApiKey = EncryptString(config.ApiKey),
                    config.Endpoint,
                    config.ModelId,
                    IsActive = config.IsActive ? 1 : 0
                });
        }
        else
        {
            // CreatedAt is written with the "O" format, so DateTime.Parse in the getters can read
            // it back.
            await connection.ExecuteAsync(@"
                INSERT INTO AiProviders (Id, ProviderType, ApiKey, Endpoint, ModelId, IsActive, CreatedAt)
                VALUES (@Id, @ProviderType, @ApiKey, @Endpoint, @ModelId, @IsActive, @CreatedAt)",
                new
                {
                    Id = config.Id.ToString(),
                    ProviderType = (int)config.ProviderType,
                    ApiKey = EncryptString(config.ApiKey),
                    config.Endpoint,
                    config.ModelId,
                    IsActive = config.IsActive ? 1 : 0,
                    CreatedAt = config.CreatedAt.ToString("O")
                });
        }
    }

    /// <summary>
    /// Deleting an Id that is not present affects no rows and raises no error.
    /// </summary>
    public async Task DeleteAiProviderAsync(Guid id)
    {
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        await connection.ExecuteAsync(
            "DELETE FROM AiProviders WHERE Id = @Id",
            new { Id = id.ToString() });
    }

    /// <summary>
    /// Returns null when no row has IsActive = 1.
    /// </summary>
    public async Task<AiProviderConfig?> GetActiveAiProviderAsync()
    {
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var row = await connection.QueryFirstOrDefaultAsync<AiProviderRecord>(
            "SELECT * FROM AiProviders WHERE IsActive = 1 LIMIT 1");

        // QueryFirstOrDefaultAsync gives null for an empty result, which is passed straight to the
        // caller.
        if (row == null) return null;

        // IsActive is set to true directly, since the WHERE clause only matches rows where it is
        // 1.
        return new AiProviderConfig
        {
            Id = Guid.Parse(row.Id),
            ProviderType = (AiProviderType)row.ProviderType,
            ApiKey = DecryptString(row.ApiKey),
            Endpoint = row.Endpoint ?? string.Empty,
            ModelId = row.ModelId ?? string.Empty,
            IsActive = true,
            CreatedAt = DateTime.Parse(row.CreatedAt)
        };
    }

    /// <summary>
    /// Clears the flag on every row, then sets it on the given Id, so at most one provider is
    /// active afterwards; an unknown Id leaves none active.
    /// </summary>
    public async Task SetActiveAiProviderAsync(Guid id)
    {
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        // Without this reset, earlier active rows would stay flagged alongside the new one.
        await connection.ExecuteAsync("UPDATE AiProviders SET IsActive = 0");

        await connection.ExecuteAsync(
            "UPDATE AiProviders SET IsActive = 1 WHERE Id = @Id",
            new { Id = id.ToString() });
    }

    /// <summary>
    /// Returns all saved connections, newest first, with passwords decoded.
    /// </summary>
    public async Task<List<DatabaseConnection>> GetSavedConnectionsAsync()
    {
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var rows = await connection.QueryAsync<ConnectionRecord>(
            "SELECT * FROM DatabaseConnections ORDER BY CreatedAt DESC");

        // The DatabaseName column is read into the model's Database property, matching the name
        // change made in SaveConnectionAsync.
        return rows.Select(r => new DatabaseConnection
        {
            Id = Guid.Parse(r.Id),
            Name = r.Name,
            DatabaseType = (DatabaseType)r.DatabaseType,
            Server = r.Server ?? string.Empty,
            Port = r.Port,
            Database = r.DatabaseName ?? string.Empty,
            Username = r.Username ?? string.Empty,
            Password = DecryptString(r.Password),
            UseIntegratedSecurity = r.UseIntegratedSecurity == 1,
            IsSource = r.IsSource == 1,
            CreatedAt = DateTime.Parse(r.CreatedAt)
        }).ToList();
    }

    /// <summary>
    /// Same upsert pattern as SaveAiProviderAsync: UPDATE when the Id exists, INSERT otherwise.
    /// </summary>
    public async Task SaveConnectionAsync(DatabaseConnection conn)
    {
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var existing = await connection.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM DatabaseConnections WHERE Id = @Id",
            new { Id = conn.Id.ToString() });

        if (existing > 0)
        {
            // As with providers, CreatedAt is not updated, so the original creation time is kept.
            await connection.ExecuteAsync(@"
                UPDATE DatabaseConnections SET
                    Name = @Name,
                    DatabaseType = @DatabaseType,
                    Server = @Server,
                    Port = @Port,
                    DatabaseName = @DatabaseName,
                    Username = @Username,
                    Password = @Password,
                    UseIntegratedSecurity = @UseIntegratedSecurity,
                    IsSource = @IsSource
                WHERE Id = @Id",
                new
                {
                    Id = conn.Id.ToString(),
                    conn.Name,
                    DatabaseType = (int)conn.DatabaseType,
                    conn.Server,
                    conn.Port,
                    DatabaseName = conn.Database,
                    conn.Username,
                    Password = EncryptString(conn.Password),
                    UseIntegratedSecurity = conn.UseIntegratedSecurity ? 1 : 0,
                    IsSource = conn.IsSource ? 1 : 0
                });
        }
        else
        {
            await connection.ExecuteAsync(@"
                INSERT INTO DatabaseConnections
                (Id, Name, DatabaseType, Server, Port, DatabaseName, Username, Password, UseIntegratedSecurity, IsSource, CreatedAt)
                VALUES
                (@Id, @Name, @DatabaseType, @Server, @Port, @DatabaseName, @Username, @Password, @UseIntegratedSecurity, @IsSource, @CreatedAt)",
                new
                {
                    Id = conn.Id.ToString(),
                    conn.Name,
                    DatabaseType = (int)conn.DatabaseType,
                    conn.Server,
                    conn.Port,
                    DatabaseName = conn.Database,
                    conn.Username,
                    Password = EncryptString(conn.Password),
                    UseIntegratedSecurity = conn.UseIntegratedSecurity ? 1 : 0,
                    IsSource = conn.IsSource ? 1 : 0,
                    CreatedAt = conn.CreatedAt.ToString("O")
                });
        }
    }

    /// <summary>
    /// Removes the connection row by Id; an unknown Id changes nothing.
    /// </summary>
    public async Task DeleteConnectionAsync(Guid id)
    {
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        await connection.ExecuteAsync(
            "DELETE FROM DatabaseConnections WHERE Id = @Id",
            new { Id = id.ToString() });
    }

    /// <summary>
    /// Documents are ordered by UploadedAt rather than a CreatedAt column.
    /// </summary>
    public async Task<List<AssistanceDocument>> GetAssistanceDocumentsAsync()
    {
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var rows = await connection.QueryAsync<DocumentRecord>(
            "SELECT * FROM AssistanceDocuments ORDER BY UploadedAt DESC");

        // The stored integer is cast to the DocumentType enum without a range check, and Summary
        // may stay null.
        return rows.Select(r => new AssistanceDocument
        {
            Id = Guid.Parse(r.Id),
            FileName = r.FileName,
            FileType = r.FileType ?? string.Empty,
            FileSizeBytes = r.FileSizeBytes,
            Content = r.Content ?? string.Empty,
            DocumentType = (CyroDex.Core.Models.DocumentType)r.DocumentType,
            IsSource = r.IsSource == 1,
            UploadedAt = DateTime.Parse(r.UploadedAt),
            Summary = r.Summary
        }).ToList();
    }

    /// <summary>
    /// Upserts in one statement because Id is the primary key.
    /// </summary>
    public async Task SaveAssistanceDocumentAsync(AssistanceDocument doc)
    {
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        // INSERT OR REPLACE replaces the whole row, so a resave overwrites UploadedAt as well,
        // unlike the two UPDATE paths above. Content is stored as given, without encoding.
        await connection.ExecuteAsync(@"
            INSERT OR REPLACE INTO AssistanceDocuments
            (Id, FileName, FileType, FileSizeBytes, Content, DocumentType, IsSource, UploadedAt, Summary)
            VALUES
            (@Id, @FileName, @FileType, @FileSizeBytes, @Content, @DocumentType, @IsSource, @UploadedAt, @Summary)",
            new
            {
                Id = doc.Id.ToString(),
                doc.FileName,
                doc.FileType,
                doc.FileSizeBytes,
                doc.Content,
                DocumentType = (int)doc.DocumentType,
                IsSource = doc.IsSource ? 1 : 0,
                UploadedAt = doc.UploadedAt.ToString("O"),
                doc.Summary
            });
    }

    /// <summary>
    /// Removes the document row by Id; an unknown Id changes nothing.
    /// </summary>
    public async Task DeleteAssistanceDocumentAsync(Guid id)
    {
        await EnsureInitializedAsync();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        await connection.ExecuteAsync(
            "DELETE FROM AssistanceDocuments WHERE Id = @Id",
            new { Id = id.ToString() });
    }

    // Basic obfuscation — not encryption, but prevents casual viewing
    private static string EncryptString(string plainText)
    {
        // Null and empty input both store an empty string, so a missing key or password comes back
        // as empty, not null.
        if (string.IsNullOrEmpty(plainText)) return string.Empty;
        // Encodes to UTF-8 bytes and then to Base64. For example, "abc" becomes the bytes 61 62
        // 63, which encode to "YWJj".
        var bytes = Encoding.UTF8.GetBytes(plainText);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Reverses EncryptString: decodes the Base64 text, then reads the bytes as UTF-8.
    /// </summary>
    private static string DecryptString(string? encoded)
    {
        // Null or empty columns decode to an empty string.
        if (string.IsNullOrEmpty(encoded)) return string.Empty;
        try
        {
            var bytes = Convert.FromBase64String(encoded);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            // Text that is not valid Base64 makes FromBase64String throw. It is caught here, so
            // the caller gets an empty string and no exception.
            return string.Empty;
        }
    }

    // DTO classes for Dapper mapping
    private class AiProviderRecord
    {
        /// <summary>
        /// Ids and timestamps are read as text because the schema stores them as TEXT; the getters
        /// parse them with Guid.Parse and DateTime.Parse.
        /// </summary>
        public string Id { get; set; } = "";
        public int ProviderType { get; set; }
        public string? ApiKey { get; set; }
        public string? Endpoint { get; set; }
        public string? ModelId { get; set; }
        /// <summary>
        /// SQLite has no boolean type, so flags are 0/1 integers and compared with 1 in the
        /// getters.
        /// </summary>
        public int IsActive { get; set; }
        public string CreatedAt { get; set; } = "";
    }

    /// <summary>
    /// Property names must match the DatabaseConnections column names, DatabaseName included, for
    /// Dapper's SELECT * mapping.
    /// </summary>
    private class ConnectionRecord
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public int DatabaseType { get; set; }
        public string? Server { get; set; }
        public int Port { get; set; }
        public string? DatabaseName { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
        public int UseIntegratedSecurity { get; set; }
        public int IsSource { get; set; }
        public string CreatedAt { get; set; } = "";
    }

    /// <summary>
    /// Row shape for AssistanceDocuments, with FileSizeBytes held as long to match the INTEGER
    /// column.
    /// </summary>
    private class DocumentRecord
    {
        public string Id { get; set; } = "";
        public string FileName { get; set; } = "";
        public string? FileType { get; set; }
        public long FileSizeBytes { get; set; }
        public string? Content { get; set; }
        public int DocumentType { get; set; }
        public int IsSource { get; set; }
        public string UploadedAt { get; set; } = "";
        public string? Summary { get; set; }
    }
}
