// Stands in for Windows toast notifications (Microsoft.Toolkit.Uwp.Notifications). Keeps no state:
// showing a toast prints its text lines, attribution, launch address, tag and group to standard output.
namespace Microsoft.Toolkit.Uwp.Notifications;

public sealed class ToastNotification
{
    public string Tag { get; set; }

    public string Group { get; set; }
}

public sealed class ToastContentBuilder
{
    private readonly List<string> _lines = [];
    private string _attribution;
    private Uri _launch;

    public ToastContentBuilder AddText(string text)
    {
        _lines.Add(text);
        return this;
    }

    public ToastContentBuilder AddAttributionText(string text)
    {
        _attribution = text;
        return this;
    }

    public ToastContentBuilder SetProtocolActivation(Uri protocol)
    {
        _launch = protocol;
        return this;
    }

    public void Show(Action<ToastNotification> customize)
    {
        ToastNotification toast = new();
        customize?.Invoke(toast);

        foreach (string line in _lines)
        {
            Console.WriteLine($"Toast text: {line}");
        }

        if (_attribution != null)
        {
            Console.WriteLine($"Toast attribution: {_attribution}");
        }

        Console.WriteLine($"Toast launch: {_launch}");
        Console.WriteLine($"Toast tag: {toast.Tag}");
        Console.WriteLine($"Toast group: {toast.Group}");
    }
}
