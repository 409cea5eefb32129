/// <summary>
/// How an MCP client is connected: Belrator writes its config file, the user runs a command, or
/// the user follows the steps by hand.
/// </summary>
internal enum ConnectionMode
{
    Automatic,
    Command,
    Manual
}
