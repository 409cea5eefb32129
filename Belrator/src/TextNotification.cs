using MediatR;

/// <summary>
/// Notification carrying one text, null until SetText is called.
/// </summary>
internal sealed class TextNotification : INotification {
    private string text;

    public string GetText() => text;
    public void SetText(string value) { text = value; }
}
