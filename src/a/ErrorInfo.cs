namespace a
{
    /// <summary>
    /// The licence check's verdict for the commands: ep is 1 when refused, and et is the text
    /// each command prints then.
    /// </summary>
    internal static class ErrorInfo
    {
        internal static int ep;
        internal static string et = "";
    }
}
