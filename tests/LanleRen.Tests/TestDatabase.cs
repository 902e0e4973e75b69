using System.Runtime.CompilerServices;
using Dapper;
using LanleRen.Core.Database;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LanleRen.Tests;

/// <summary>
/// Every test shares one database file in a temporary folder. DatabaseContext resolves its folder
/// once per process, so MELNORO_DATA_PATH is set before any test touches it.
/// </summary>
internal static class TestDatabase
{
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "lanleren-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("MELNORO_DATA_PATH", folder);
    }

    public static T Scalar<T>(string sql, object? args = null)
    {
        using var conn = DatabaseContext.GetConnection();
        return conn.ExecuteScalar<T>(sql, args)!;
    }

    public static void Execute(string sql, object? args = null)
    {
        using var conn = DatabaseContext.GetConnection();
        conn.Execute(sql, args);
    }
}
