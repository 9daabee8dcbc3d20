using System.Collections.Generic;

namespace a
{
    internal static class ea
    {
        /// <summary>
        /// The licence body's key-to-case table, built on first use.
        /// </summary>
        internal static Dictionary<string, int> bzv;
    }
}
