/// <summary>
/// Holds a message kind together with a label and a title.
/// </summary>
internal sealed class ViewStateHolder {
    /// <summary>
    /// The current message kind.
    /// </summary>
    private McpMessageKind mMode;

    /// <summary>
    /// The label.
    /// </summary>
    private string mLabel;

    /// <summary>
    /// The title.
    /// </summary>
    private string mTitle;

    /// <summary>
    /// Gets the current message kind.
    /// </summary>
    public McpMessageKind GetMode() {
        return mMode;
    }

    /// <summary>
    /// Sets the current message kind.
    /// </summary>
    public void SetMode(McpMessageKind value) {
        mMode = value;
    }

    /// <summary>
    /// Gets the label.
    /// </summary>
    public string GetLabel() {
        return mLabel;
    }

    /// <summary>
    /// Sets the label.
    /// </summary>
    public void SetLabel(string value) {
        mLabel = value;
    }

    /// <summary>
    /// Gets the title.
    /// </summary>
    public string GetTitle() {
        return mTitle;
    }

    /// <summary>
    /// Sets the title.
    /// </summary>
    public void SetTitle(string value) {
        mTitle = value;
    }

    /// <summary>
    /// Gets a value indicating whether the message kind differs from the default one.
    /// </summary>
    public bool IsNotDefaultMode() {
        // True for any kind other than McpMessageKind.Default.
        return GetMode() != McpMessageKind.Default;
    }
}
