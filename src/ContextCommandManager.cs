/*
 * The key bindings of the application's commands on the platform it runs on. The windows that
 * carry out the commands are not part of this code; settings sync reads and sets the bindings.
 */
namespace Galvolia;

internal enum CommandPlatform
{
    Windows,

    MacOS,

    Linux,
}

internal sealed class ContextCommandManager
{
    private readonly Dictionary<string, string> _bindings = new(StringComparer.Ordinal);

    public static CommandPlatform CurrentPlatform =>
        OperatingSystem.IsWindows() ? CommandPlatform.Windows
        : OperatingSystem.IsMacOS() ? CommandPlatform.MacOS
        : CommandPlatform.Linux;

    /// <summary>Raised with the command whose binding changed.</summary>
    public event Action<string>? BindingChanged;

    public IReadOnlyDictionary<string, string> Bindings
    {
        get { lock (_bindings) { return new Dictionary<string, string>(_bindings); } }
    }

    /// <summary>An empty gesture removes the binding.</summary>
    public void SetBinding(string command, string gesture)
    {
        lock (_bindings)
        {
            if (gesture.Length == 0 ? !_bindings.Remove(command) : _bindings.GetValueOrDefault(command) == gesture)
                return;
            if (gesture.Length > 0)
                _bindings[command] = gesture;
        }

        BindingChanged?.Invoke(command);
    }
}
