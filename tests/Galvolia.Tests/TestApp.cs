using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Galvolia.Tests.TestApp))]

namespace Galvolia.Tests;

/// <summary>Avalonia's headless dispatcher, the window thread that settings sync applies changes on.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
