/*
 * Stores the launch arguments in one static list shared by every instance. The constructor that
 * takes arguments replaces that list for all instances, and the parameterless one reuses it, or
 * sees an empty list if none was ever set.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;

namespace JoinInLauncher2.Utilities
{
    [ExcludeFromCodeCoverage]
    public class ArguementManager : IArguementManager
    {
        private static List<string> Args { get; set; } = new();

        public ArguementManager()
        {
        }
        
        public ArguementManager(IEnumerable<string> args)
        {
            Args = args.ToList();
        }

        public bool Contains(string arguement)
        {
            // Matches whole arguments exactly; partial or case-differing arguments do not count.
            return Args.Contains(arguement);
        }

        public bool Contains(Regex arguementRegex)
        {
            return Args.Where(arg => arguementRegex.IsMatch(arg)).Any();
        }

        public string[] GetAll()
        {
            // Returns a copy, so callers cannot change the shared list.
            return Args.ToArray();
        }
    }
}
