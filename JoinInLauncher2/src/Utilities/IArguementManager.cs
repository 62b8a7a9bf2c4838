/*
 * Contract for querying launch arguments by exact value or by pattern, and for reading all of
 * them.
 */
using System.Text.RegularExpressions;

namespace JoinInLauncher2.Utilities
{
    public interface IArguementManager
    {
        public string[] GetAll();
        public bool Contains(string arguement);
        public bool Contains(Regex arguementRegex);
    }
}
