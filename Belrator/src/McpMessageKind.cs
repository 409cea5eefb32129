/// <summary>
/// Outcome of an MCP client configuration change. The connect dialog reads every kind but
/// Default as a success.
/// </summary>
internal enum McpMessageKind
{
    Default,
    Success,
    Unchanged,
    Error
}
