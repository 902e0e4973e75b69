namespace LanleRen.Tests;

/// <summary>
/// Settings shared with the stand-in in stubs/, which .ci/run starts on 127.0.0.1 before the tests.
/// </summary>
internal static class StandInEnvironment
{
    public static string Get(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set: start the stand-in in stubs/ as the README and .ci/run do.");
}
