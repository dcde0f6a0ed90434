using System.Collections.Generic;

namespace ClipStock
{
    public static partial class Lang
    {
        /// <summary>The English for each Japanese text that the code passes to T.</summary>
        static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
        };
    }
}
