namespace ZalraRia.Wildblood.Adopted.Commands;

public static class CommandReply
{
    /// <summary>
    /// Writes a reply line to the console the command came from.
    /// </summary>
    public static void Send(Terminal.ConsoleEventArgs args, string text)
    {
        // With no args or context the reply is dropped.
        args?.Context?.AddString(text);
    }
}
