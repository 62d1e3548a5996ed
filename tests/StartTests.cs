using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Xunit;

namespace _tellaLio.Tests
{
    public class StartTests
    {
        /// <summary>
        /// App serves both libraries from the exe's own resources, so they must be embedded and
        /// not lie beside it, or App's resolver would never be what loads them.
        /// </summary>
        [Fact]
        public void ExeCarriesItsLibrariesAlone()
        {
            // The tests run from tests/bin/<configuration>/net10.0, and the exe is built beside src.
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string folder = Path.Combine(output.Parent.Parent.Parent.Parent.FullName, "src", "bin", output.Parent.Name, "net48");
            using var pe = new PEReader(File.OpenRead(Path.Combine(folder, "_tellaLio.exe")));
            var metadata = pe.GetMetadataReader();
            var names = metadata.ManifestResources.Select(h => metadata.GetString(metadata.GetManifestResource(h).Name)).ToList();
            foreach (string dll in new[] { "XamlAnimatedGif.dll", "Newtonsoft.Json.dll" })
            {
                Assert.Contains(names, name => name.EndsWith(dll));
                Assert.False(File.Exists(Path.Combine(folder, dll)));
            }
        }
    }
}
