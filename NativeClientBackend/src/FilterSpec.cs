/*
 * Pairs a label with a search pattern that may hold ';'-separated parts.
 */
namespace NativeClientBackend
{
    class FilterSpec
    {
        public string DisplayName { get; set; }
        public string Filter { get; set; }
    }
}
