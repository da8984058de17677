/*
 * Checks that ExtendWithAssemblies walks a folder tree, adds each managed dll to the name-to-path
 * map and returns the paths it found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PrioritizeTypeDependency.Tests
{
    public class DllUtilsTests
    {
        [Fact]
        public void ExtendWithAssembliesMapsEveryManagedDllUnderTheFolder()
        {
            var dir = Directory.CreateTempSubdirectory("ptd").FullName;
            try
            {
                var lib = Path.Combine(AppContext.BaseDirectory, "Lib.dll");
                var nested = Directory.CreateDirectory(Path.Combine(dir, "a", "b")).FullName;
                File.Copy(lib, Path.Combine(dir, "Lib.dll"));
                File.Copy(lib, Path.Combine(nested, "Lib.dll"));
                // A .dll file that is not an assembly is expected to be skipped rather than
                // counted or failing the scan.
                File.WriteAllText(Path.Combine(nested, "Fake.dll"), "not an assembly");
                var map = new Dictionary<string, string>();

                var found = DllUtils.ExtendWithAssemblies(map, dir);

                Assert.Equal(2, found.Count);
                Assert.Equal(2, map.Count);
                Assert.Contains("Lib", map.Keys);
                // Two files named Lib.dll give two keys: one stays Lib, the other gets a numeric
                // suffix.
                Assert.Matches("^Lib[0-9]+$", map.Keys.Single(name => name != "Lib"));
                Assert.Equal(found.OrderBy(p => p), map.Values.OrderBy(p => p));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
