using System.Collections.Generic;
using System.IO;

namespace CalneNia
{
    internal static class Embedded
    {
        /// <summary>
        /// This reads the resource "CalneNia.Data.&lt;name&gt;". The stream opens only when
        /// enumeration starts and is disposed when it ends. Rows are split on every comma, so a
        /// field cannot contain a comma.
        /// </summary>
        internal static IEnumerable<string[]> Csv(string name, bool header = true)
        {
            string resource = Plugin.Namespace + ".Data." + name;
            using (StreamReader reader = new StreamReader(typeof(Embedded).Assembly.GetManifestResourceStream(resource)))
            {
                if (header)
                {
                    reader.ReadLine();
                }
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    yield return line.Split(',');
                }
            }
        }
    }
}
