using AltaRo;

namespace Suite.Tests.P006_AltaRo;

/// <summary>The AltaRo tests change process-wide settings (environment, NwsPaths.SessionRoot), so they run alone.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AltaRoRoot : IDisposable
{
    public const string Name = "AltaRo data root";
    private static readonly string[] Variables = { "NWS_AI_DATA", "IXVOFEN_TEST_LOCAL", "BRILEVIO_SERVER_URL" };
    private readonly Dictionary<string, string?> saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly string? savedSession = NwsPaths.SessionRoot;

    /// <summary>A fresh temp folder used as the company data root (NWS_AI_DATA) and the local folder.</summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("altaro-").FullName;

    public AltaRoRoot()
    {
        Environment.SetEnvironmentVariable("NWS_AI_DATA", Path.Combine(Root, "company"));
        Environment.SetEnvironmentVariable("IXVOFEN_TEST_LOCAL", Path.Combine(Root, "local"));
        Environment.SetEnvironmentVariable("BRILEVIO_SERVER_URL", null);
        NwsPaths.SessionRoot = null;
        NwsNames.Forget();
    }

    public void Dispose()
    {
        foreach (var (k, v) in saved) Environment.SetEnvironmentVariable(k, v);
        NwsPaths.SessionRoot = savedSession;
        NwsNames.Forget();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
