/*
 * Reads what travels inside the exe: the libraries under bin/ (written to Paths.Bin, where Main's
 * AssemblyResolve finds them; bin/x86/ and bin/x64/ hold native files for one process
 * architecture) and the page's files under ui/.
 */
using System;
using System.IO;
using System.Reflection;

namespace ObtaFen
{
    static class Resources
    {
        static readonly Assembly Me = typeof(Resources).Assembly;

        public static void ExtractAll()
        {
            Directory.CreateDirectory(Paths.Bin);
            string arch = Environment.Is64BitProcess ? "x64/" : "x86/";
            foreach (string n in Me.GetManifestResourceNames())
            {
                if (!n.StartsWith("bin/", StringComparison.Ordinal)) continue;
                string name = n.Substring(4);
                if (name.StartsWith("x86/", StringComparison.Ordinal) || name.StartsWith("x64/", StringComparison.Ordinal))
                {
                    if (!name.StartsWith(arch, StringComparison.Ordinal)) continue;
                    name = name.Substring(4);
                }
                string p = Path.Combine(Paths.Bin, name);
                using (Stream s = Me.GetManifestResourceStream(n))
                {
                    // The bin folder is per version, so a file of the right size is already this one.
                    if (File.Exists(p) && new FileInfo(p).Length == s.Length) continue;
                    using (var f = File.Create(p)) s.CopyTo(f);
                }
            }
        }

        /// <summary>Байты файла страницы ui/&lt;path&gt;; null, если такого нет.</summary>
        public static byte[] Ui(string path)
        {
            using (Stream s = Me.GetManifestResourceStream("ui/" + path.Replace('\\', '/')))
            {
                if (s == null) return null;
                var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
