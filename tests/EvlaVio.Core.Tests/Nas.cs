using EvlaVio.Core.Storage;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvlaVio.Core.Tests;

/// <summary>The Samba server that tests/run.sh starts on 127.0.0.1, named through environment variables.</summary>
internal static class Nas
{
    public static string Host => Env("EVLAVIO_NAS_HOST");
    public static string Share => Env("EVLAVIO_NAS_SHARE");
    public static string GuestShare => Env("EVLAVIO_NAS_GUEST_SHARE");
    public static string User => Env("EVLAVIO_NAS_USER");
    public static string Password => Env("EVLAVIO_NAS_PASSWORD");

    /// <summary>A fresh vault root on the guest share, so every test starts empty.</summary>
    public static string NewRoot() => "t" + Guid.NewGuid().ToString("N")[..12];

    public static SmbStorage Guest(string root) => new(Host, GuestShare, root, "", "", "WORKGROUP", 445);

    private static string Env(string name) =>
        Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException($"{name} is not set: run the tests through tests/run.sh");
}
