namespace NativeClientBackend
{
    /// <summary>
    /// The browser starts this host and speaks to it over stdin and stdout until stdin ends.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            new FileExplorerHost().Listen();
        }
    }
}
