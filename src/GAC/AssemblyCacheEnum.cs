using System;
using System.Collections.Generic;
using System.IO;

namespace Quest.Tuning.SQLSvr.GAC
{
    /// <summary>
    /// Enumerates the assemblies in the global assembly cache by reading the cache's folders
    /// ROOT/NAME/[v4.0_]VERSION_CULTURE_TOKEN/NAME.dll.
    /// </summary>
    public class AssemblyCacheEnum
    {
        private const string CONST_CLIENT_ASSEMBLY_NAME = "Microsoft.SqlServer.ConnectionInfo";
        private const string CONST_CLR4_PREFIX = "v4.0_";

        /// <summary>
        /// The display names of every assembly of the given simple name in the cache.
        /// </summary>
        /// <param name="aAssemblyName">the simple name of the assembly</param>
        /// <returns>"NAME, Version=V, Culture=C, PublicKeyToken=T" for each one found</returns>
        public static List<string> LoadAssemblyList(string aAssemblyName)
        {
            List<string> result = new List<string>();
            foreach (string[] parts in FindAssemblies(aAssemblyName))
            {
                result.Add(String.Format("{0}, Version={1}, Culture={2}, PublicKeyToken={3}",
                    aAssemblyName, parts[0], parts[1] == "" ? "neutral" : parts[1], parts[2]));
            }
            return result;
        }

        /// <summary>
        /// The version of the newest SQL Server client tools' assembly in the cache.
        /// </summary>
        /// <returns>the version, or "" where there is none</returns>
        public static string CurrentClientVersion()
        {
            Version newest = null;
            foreach (string[] parts in FindAssemblies(CONST_CLIENT_ASSEMBLY_NAME))
            {
                Version version;
                if (Version.TryParse(parts[0], out version) && (newest == null || version > newest))
                {
                    newest = version;
                }
            }
            return newest == null ? "" : newest.ToString();
        }

        /// <summary>
        /// The version, culture and public key token of each cached assembly of the given name.
        /// </summary>
        private static List<string[]> FindAssemblies(string aAssemblyName)
        {
            List<string[]> result = new List<string[]>();
            foreach (string root in CacheRoots())
            {
                string nameDir = Path.Combine(root, aAssemblyName);
                if (!Directory.Exists(nameDir))
                {
                    continue;
                }
                foreach (string dir in Directory.GetDirectories(nameDir))
                {
                    string folder = Path.GetFileName(dir);
                    if (folder.StartsWith(CONST_CLR4_PREFIX))
                    {
                        folder = folder.Substring(CONST_CLR4_PREFIX.Length);
                    }
                    string[] parts = folder.Split('_');
                    if (parts.Length == 3 && File.Exists(Path.Combine(dir, aAssemblyName + ".dll")))
                    {
                        result.Add(parts);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The cache's root folders: Windows' .NET caches, elsewhere Mono's.
        /// </summary>
        private static List<string> CacheRoots()
        {
            List<string> roots = new List<string>();
            if (OperatingSystem.IsWindows())
            {
                string windir = Environment.GetEnvironmentVariable("WINDIR") ?? "";
                foreach (string gac in new string[] { "GAC_MSIL", "GAC_32", "GAC_64" })
                {
                    roots.Add(Path.Combine(windir, "Microsoft.NET", "assembly", gac));
                }
                foreach (string gac in new string[] { "GAC", "GAC_MSIL", "GAC_32", "GAC_64" })
                {
                    roots.Add(Path.Combine(windir, "assembly", gac));
                }
            }
            else
            {
                string prefixes = Environment.GetEnvironmentVariable("MONO_GAC_PREFIX") ?? "";
                foreach (string prefix in prefixes.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                {
                    roots.Add(Path.Combine(prefix, "lib", "mono", "gac"));
                }
                roots.Add("/usr/lib/mono/gac");
            }
            return roots;
        }
    }
}
