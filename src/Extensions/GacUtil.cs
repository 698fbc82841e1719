namespace Zennotec.Projects.Lumberjack2.Client.Extensions
{
    using System;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Looks into the .NET 4 global assembly cache folders under %windir%\Microsoft.NET\assembly.
    /// </summary>
    internal static class GacUtil
    {
        private static readonly string[] s_CacheFolders = { "GAC_MSIL", "GAC_32", "GAC_64" };

        /// <summary>
        /// True when a cache folder holds an assembly of this simple name, in any version:
        /// GAC_MSIL\Name\v4.0_1.0.0.0__token\Name.dll.
        /// </summary>
        public static bool IsAssemblyInGAC(string assemblyName)
        {
            string cacheRoot = Path.Combine(Environment.GetEnvironmentVariable("windir"), "Microsoft.NET", "assembly");
            return s_CacheFolders
                .Select(folder => Path.Combine(cacheRoot, folder, assemblyName))
                .Where(Directory.Exists)
                .Any(folder => Directory.EnumerateFiles(folder, assemblyName + ".dll", SearchOption.AllDirectories).Any());
        }
    }
}
