/*
 * Hosts the stub server inside the test process. Stub starts it on the given loopback URLs, or on
 * ports the OS picks, and stops it when disposed. StubFixture shares one started server across a
 * test class, and TempDir gives each test a throwaway folder.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using SelbeNor.Stubs;
using Xunit;

namespace SelbeNor.Tests;

/// <summary>The stand-ins of stubs/, started in this process on free loopback ports.</summary>
public sealed class Stub : IAsyncDisposable
{
    private readonly WebApplication _app;

    private Stub(WebApplication app) => _app = app;

    /// <summary>
    /// Read this after start: with port 0, the server reports the ports it actually bound, so this
    /// is how tests learn them.
    /// </summary>
    public IReadOnlyList<string> Addresses =>
        _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.ToList();

    public string Address => Addresses[0];

    public static async Task<Stub> StartAsync(params string[] urls)
    {
        // Without URLs, one loopback address with port 0 is used. Several URLs are joined with ';'
        // into one --urls value, and each port 0 gets its own free port.
        var app = StubServer.Build(["--urls", string.Join(';', urls.Length == 0 ? ["http://127.0.0.1:0"] : urls)]);
        await app.StartAsync();
        return new Stub(app);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>One stand-in shared by the tests that only read from it.</summary>
public sealed class StubFixture : IAsyncLifetime
{
    public Stub Server { get; private set; } = null!;
    public async Task InitializeAsync() => Server = await Stub.StartAsync();
    public async Task DisposeAsync() => await Server.DisposeAsync();
}

/// <summary>A temporary folder, removed afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("selbenor-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Only IOException is swallowed, so a file still in use leaves the folder behind instead of
    /// failing the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
