/*
 * Wraps a SQLite connection borrowed from a SaveVault for either the profile save or the reports
 * save. It exposes parameterized execute, scalar and read helpers. The schema upgrade runs only
 * until the vault is marked Prepared. Commit runs an operation inside one transaction that every
 * command built meanwhile joins. Dispose returns the connection to the vault once.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace DralaLin.Services.Storage;

internal sealed class SaveDatabase : IDisposable
{
    public const string ProfileSave = "profile", ReportSave = "reports";
    private readonly SaveVault vault;
    private readonly SqliteConnection connection;
    /// <summary>
    /// Set only while Commit is running; commands created at other times run without an explicit
    /// transaction.
    /// </summary>
    private SqliteTransaction? transaction;
    private bool disposed;

    public SaveDatabase(string directory, bool reports = false)
    {
        vault = reports
            ? SaveVault.For(directory, ReportSave, "run_reports.sqlite3")
            : SaveVault.For(directory, ProfileSave, "leaderboards.sqlite3");
        // Every Enter must be balanced by Leave. If the constructor throws, Dispose will never
        // run, so the catch below leaves the vault itself.
        connection = vault.Enter();
        try
        {
            // Prepared is set only after Upgrade succeeds, so a failed upgrade is retried by the
            // next instance.
            if (vault.Prepared) return;
            SaveSchema.Upgrade(this, reports);
            vault.Prepared = true;
        }
        catch
        {
            vault.Leave();
            throw;
        }
    }

    /// <summary>
    /// Parameter names gain the "$" prefix used in the SQL, and null values become DBNull.
    /// </summary>
    private SqliteCommand Command(string sql, (string Name, object? Value)[] values)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var value in values)
            command.Parameters.AddWithValue("$" + value.Name, value.Value ?? DBNull.Value);
        return command;
    }

    public int Execute(string sql, params (string Name, object? Value)[] values)
    {
        using var command = Command(sql, values);
        return command.ExecuteNonQuery();
    }

    public T? Scalar<T>(string sql, params (string Name, object? Value)[] values)
    {
        using var command = Command(sql, values);
        var value = command.ExecuteScalar();
        // A missing row or a SQL NULL yields default(T). Other values are converted with invariant
        // culture.
        return value is null or DBNull ? default : (T)Convert.ChangeType(value,
            typeof(T), CultureInfo.InvariantCulture);
    }

    public List<T> Read<T>(string sql, Func<SqliteDataReader, T> decode,
        params (string Name, object? Value)[] values)
    {
        using var command = Command(sql, values);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read()) rows.Add(decode(reader));
        return rows;
    }

    /// <summary>
    /// If the operation throws, the transaction is disposed uncommitted, which rolls it back. The
    /// finally still clears the field so a later Commit can start.
    /// </summary>
    public T Commit<T>(Func<T> operation)
    {
        if (transaction is not null)
            throw new InvalidOperationException("A save operation cannot start a nested transaction.");
        using SqliteTransaction current = connection.BeginTransaction();
        transaction = current;
        try
        {
            T result = operation();
            current.Commit();
            return result;
        }
        finally
        {
            transaction = null;
        }
    }

    public void Dispose()
    {
        // Guards against leaving the vault twice.
        if (disposed) return;
        vault.Leave();
        disposed = true;
    }
}
