using Bratetor.Stubs.ApiServer;
using Microsoft.AspNetCore.Builder;

namespace Bratetor.Tests;

/// <summary>
/// Runs the web service stand-in on a free loopback port for the tests of one collection, and
/// points the app's services at it.
/// </summary>
public sealed class ApiServerFixture : IAsyncLifetime
{
    private readonly WebApplication _server = StubApi.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);

    public async Task InitializeAsync()
    {
        await _server.StartAsync();
        Environment.SetEnvironmentVariable("BRATETOR_API_URL", _server.Urls.Single());
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();
}

[CollectionDefinition(Name)]
public sealed class WebServiceCollection : ICollectionFixture<ApiServerFixture>
{
    public const string Name = "web service";
}
