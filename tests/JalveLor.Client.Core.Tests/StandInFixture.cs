namespace JalveLor.Client.Core.Tests;

/// <summary>One stand-in (stubs/) for the whole run, on free ports, with its local-server note.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public StandIn Server { get; private set; } = null!;
    public string NotePath { get; } = Path.Combine(Path.GetTempPath(), $"jalvelor-note-{Guid.NewGuid():N}.json");
    public Uri Origin => new($"https://localhost:{Server.Port}/");
    public Uri Cloud => new($"http://localhost:{Server.CloudPort}/");

    public async Task InitializeAsync() => Server = await StandIn.StartAsync(
        ["--port", "0", "--cloud-port", "0", "--discovery-port", "0", "--note", NotePath]);

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        File.Delete(NotePath);
    }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>;
