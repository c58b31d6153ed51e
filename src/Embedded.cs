/*
 * Lazily reads an embedded CSV resource named Namespace.Data.name and yields each line split on
 * commas, skipping the first line as a header by default.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace CalneNia
{
    internal static class Embedded
    {
        internal static IEnumerable<string[]> Csv(string name, bool header = true)
        {
            using (StreamReader reader = new StreamReader(
                typeof(Embedded).Assembly.GetManifestResourceStream(Plugin.Namespace + ".Data." + name)))
            {
                if (header) reader.ReadLine();
                // Fields are split on every comma; quotes are not treated specially.
                for (string line; (line = reader.ReadLine()) != null;) yield return line.Split(',');
            }
        }
    }
}
