/*
 * End-to-end tests that run the analysis on the App and Lib fixture assemblies and check its dot
 * graphs, JSON maps and console messages. Each test gets its own temporary folder, deleted in
 * Dispose, into which it writes a JSON map from library name to dll path. Most tests call the
 * entry point in-process with Console.Out captured. The unreadable-library test starts a separate
 * dotnet process instead, so the run ending its process leaves the test runner alive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xunit;

namespace PrioritizeTypeDependency.Tests
{
    public class AnalysisTests : IDisposable
    {
        // The fixture app and library are built with the tests and copied beside them.
        private static readonly string AppDll = Path.Combine(AppContext.BaseDirectory, "App.dll");
        private static readonly string LibDll = Path.Combine(AppContext.BaseDirectory, "Lib.dll");

        /// <summary>
        /// Created per test instance, and xUnit builds a new instance for every test, so tests
        /// never share this folder.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("ptd").FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string WriteMap(Dictionary<string, string> map)
        {
            var mapFile = Path.Combine(_dir, "map.json");
            File.WriteAllText(mapFile, JsonConvert.SerializeObject(map));
            return mapFile;
        }

        private static string RunMain(params string[] args)
        {
            var output = new StringWriter();
            var consoleOut = Console.Out;
            Console.SetOut(output);
            try
            {
                // Main takes one string array, so args is wrapped as the single element of the
                // parameter array; a throw arrives wrapped in TargetInvocationException, after the
                // finally has restored the console.
                typeof(Analysis).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(consoleOut);
            }
            return output.ToString();
        }

        private string Read(params string[] path)
        {
            // Paths are relative to the result folder that the first test passes as the output
            // directory.
            return File.ReadAllText(Path.Combine(new[] { _dir, "result" }.Concat(path).ToArray()));
        }

        private Dictionary<string, string> ReadJson(string name)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(Read("out", name));
        }

        [Fact]
        public void AnalyzesAppAndTheLibraryItUses()
        {
            // A copy of its own, so no other test holds the library file.
            var lib = Path.Combine(_dir, "Lib.dll");
            File.Copy(LibDll, lib);
            var mapFile = WriteMap(new Dictionary<string, string> { { "Lib", lib } });
            Directory.CreateDirectory(Path.Combine(_dir, "result"));

            // Results land in dots and out subfolders of the given output directory, as the reads
            // below expect.
            RunMain(AppDll, mapFile, Path.Combine(_dir, "result"));

            var appGraph = Read("dots", "App.dll.dot");
            Assert.Contains("\"AppNs.Consumer\"\t->\t\"LibNs.Widget(Lib)\"", appGraph);
            Assert.Contains("\"AppNs.Consumer\"\t->\t\"LibNs.Outer.Inner(Lib)\"", appGraph);
            Assert.Contains("\"AppNs.Consumer\"\t->\t\"LibNs.Box(Lib)\"", appGraph);
            Assert.Contains("\"AppNs.Consumer\"\t->\t\"AppNs.Local\"", appGraph);
            // Plain and Bag sit in the global namespace yet are expected labeled with the library,
            // and Bag loses its type argument like Box.
            Assert.Contains("\"AppNs.Consumer\"\t->\t\"Bag(Lib)\"", appGraph);
            Assert.Contains("\"AppNs.Consumer\"\t->\t\"Plain(Lib)\"", appGraph);
            // The delegate field yields no edge; the delegate is listed in delegates.json instead.
            Assert.DoesNotContain("LibNs.Handler", appGraph);
            // The method type parameter T must not become a node.
            Assert.DoesNotContain("\"T", appGraph);

            var libGraph = Read("dots", "Lib.dll.dot");
            Assert.Contains("\"LibNs.Widget\"\t->\t\"LibNs.Helper\"", libGraph);
            // A type with no dependencies still appears as a lone node.
            Assert.Contains("\"LibNs.Unused\";", libGraph);
            Assert.DoesNotContain("\"LibNs.Unused\"\t->", libGraph);

            var summaryGraph = Read("dots", "summarygraph.dll.dot");
            // Many type references collapse to exactly one library edge.
            Assert.Single(Regex.Matches(summaryGraph, "\"App.dll\"\t->\t\"Lib.dll\""));

            Assert.Equal(lib, ReadJson("imports.json")["LibNs.Widget"]);
            var fullTypeNames = ReadJson("fullTypeNames.json");
            // Keys use dotted names without arity, while values keep the runtime form with + for
            // nesting and the backtick arity.
            Assert.Equal("LibNs.Outer+Inner", fullTypeNames["LibNs.Outer.Inner"]);
            Assert.Equal("LibNs.Box`1", fullTypeNames["LibNs.Box"]);
            Assert.Equal(lib, ReadJson("delegates.json")["LibNs.Handler"]);
            // Only a library file that was released after reading opens unshared.
            File.Open(lib, FileMode.Open, FileAccess.Read, FileShare.None).Dispose();
        }

        [Fact]
        public void ChecksArgumentsAndInputsBeforeWriting()
        {
            var mapFile = WriteMap(new Dictionary<string, string> { { "Lib", LibDll } });
            var missing = Path.Combine(_dir, "missing");

            Assert.StartsWith("Usage: <applicationDllPath> <dllToPathJsonFile> <dotOutputDir>.", RunMain(AppDll, mapFile));
            Assert.StartsWith("ApplicationDllName does not exist : ", RunMain(missing, mapFile, _dir));
            Assert.StartsWith("DllMapName does not exist : ", RunMain(AppDll, missing, _dir));
            Assert.StartsWith("OutputDir does not exist : ", RunMain(AppDll, mapFile, missing));
            // None of the failed checks writes anything, so the map file stays the only entry.
            Assert.Equal(new[] { mapFile }, Directory.GetFileSystemEntries(_dir));
        }

        [Fact]
        public void UnreadableLibraryEndsTheProcessWithAnError()
        {
            var gone = Path.Combine(_dir, "Gone.dll");
            var mapFile = WriteMap(new Dictionary<string, string> { { "Lib", LibDll }, { "Gone", gone } });
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "PrioritizeTypeDependency.dll"), AppDll, mapFile, _dir })
            {
                start.ArgumentList.Add(arg);
            }

            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();

            Assert.Contains("Dotnet Prioritize: Error reading file: " + gone, error);
            Assert.Equal(255, process.ExitCode);
        }
    }
}
