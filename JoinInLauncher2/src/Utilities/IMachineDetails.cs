/*
 * Contract for a machine identifier and the machine's product names.
 */
using System.Collections.Generic;

namespace JoinInLauncher2.Utilities
{
    public interface IMachineDetails
    {
        public string Id { get; }
        public IEnumerable<string> Names { get; }
    }
}
