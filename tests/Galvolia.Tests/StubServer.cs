/*
 * Starts one stub API server for the whole run on the first read of `Url`. It binds to loopback
 * port 0 so the system picks a free port, and sets the base-URL variable that new applications
 * read. `Store` and `SignInAsync` read `Url` first so the server exists before use, and
 * `FollowAsync` plays the browser's part.
 */
using Galvolia.Api;
using Galvolia.ApiStub;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Galvolia.Tests;

/// <summary>One stub service for the test run, on a free port of this machine; GALVOLIA_API_URL points at it.</summary>
internal static class StubServer
{
    /// <summary>
    /// `Lazy` runs `Start` once even when tests read `Url` at the same time.
    /// </summary>
    private static readonly Lazy<string> s_url = new(Start);
    private static WebApplication? s_app;

    public static string Url => s_url.Value;

    public static StubStore Store
    {
        get
        {
            _ = Url;
            return s_app!.Services.GetRequiredService<StubStore>();
        }
    }

    public static async Task<GalvoliaApiApplication> SignInAsync(string user = "alice")
    {
        // The server must be started, and the variable set, before the application is constructed.
        _ = Url;
        var app = new GalvoliaApiApplication();
        await app.SignInAsync((uri, ct) => FollowAsync(uri, user, ct), CancellationToken.None);
        return app;
    }

    /// <summary>Stands in for the browser: opens the authorize URL and returns where it redirects.</summary>
    public static async Task<Uri> FollowAsync(Uri authorize, string user, CancellationToken ct)
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // Redirects are not followed, so the `Location` header can be returned. The user name is
        // appended as `login_hint` with `&`, which relies on the authorize URL already having a
        // query.
        using var response = await client.GetAsync($"{authorize}&login_hint={Uri.EscapeDataString(user)}", ct);
        return response.Headers.Location ?? throw new InvalidOperationException($"The stub answered {(int)response.StatusCode}.");
    }

    private static string Start()
    {
        s_app = ApiStub.ApiStub.Create("http://127.0.0.1:0");
        s_app.StartAsync().GetAwaiter().GetResult();
        // After start, `Urls` holds the address with the port actually bound.
        string url = s_app.Urls.First();
        Environment.SetEnvironmentVariable(GalvoliaApiApplication.BaseUrlSetting, url);
        return url;
    }
}
