using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.DebugInfo;
using ICSharpCode.Decompiler.Metadata;
using ICSharpCode.Decompiler.TypeSystem;
using Mono.Cecil;
using Mono.Collections.Generic;
using TypeDefinitionHandle = System.Reflection.Metadata.TypeDefinitionHandle;
using IAssemblyResolver = ICSharpCode.Decompiler.Metadata.IAssemblyResolver;

namespace PrioritizeTypeDependency
{
    public class DllUtils
    {
        /// <summary>
        /// The extension is upper case because GetDllsInDir upper-cases each file name before
        /// comparing, so "a.dll" and "A.Dll" both match.
        /// </summary>
        public static readonly string DllExtension = ".DLL";
        private const char NestedTypeSeparator = '/';
        /// <summary>
        /// Never reset, so suffixes keep growing across every ExtendWithAssemblies call in the
        /// process.
        /// </summary>
        private static int id = 0;

        /// <summary>
        /// Targets C# 1 with using declarations, anonymous methods and object or collection
        /// initializers turned off. Both AnalyzeDll overloads use it.
        /// </summary>
        public static DecompilerSettings DotGeneratorDecompilerSettings = new DecompilerSettings(ICSharpCode.Decompiler.CSharp.LanguageVersion.CSharp1)
        {
            UsingDeclarations = false, AnonymousMethods = false, ObjectOrCollectionInitializers = false
        };

        //check if path is dll
        private static bool IsManagedAssembly(string path)
        {
            // GetAssemblyName reads the manifest without loading the assembly, so success means a
            // managed assembly. A missing file or a non-assembly image gives false. A
            // FileLoadException still counts as managed. Any other exception propagates to the
            // caller.
            try
            {
                System.Reflection.AssemblyName.GetAssemblyName(path);
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (BadImageFormatException)
            {
                return false;
            }
            catch (FileLoadException)
            {
                return true;
            }
        }

        //gets all dll files from it and in the subfolder, recursively
        private static List<string> GetAllDllPaths(string dllPath)
        {
            List<string> dlls = new List<string>();
            Queue<string> dirWorkList = new Queue<string>();
            // This list keeps the same directory path from being scanned twice; Contains is a
            // linear search.
            List<string> alreadyAnalyzedDirs = new List<string>();

            dirWorkList.Enqueue(dllPath);

            while (dirWorkList.Count > 0)
            {
                string subdir = dirWorkList.Dequeue();
                if (alreadyAnalyzedDirs.Contains(subdir))
                {
                    continue;
                }

                alreadyAnalyzedDirs.Add(subdir);
                dlls.AddRange(GetDllsInDir(subdir));
                // Subdirectories are queued, so DLLs come back breadth-first: the root's files
                // first, then each deeper level.
                Directory.GetDirectories(subdir).ToList().ForEach(dir => dirWorkList.Enqueue(dir));
            }

            return dlls;
        }

        private static List<string> GetDllsInDir(string currDir)
        {
            // The extension filter runs first, so the more costly manifest check is made only on
            // .dll files.
            return Directory.GetFiles(currDir).ToList()
                .Where(file => file.ToUpper().EndsWith(DllExtension))
                .Where(IsManagedAssembly).ToList();
        }

        /// <summary>
        /// Keys are file names without extension, and a name already present gets a counter suffix.
        /// The returned list holds every path found, whatever key it was stored under.
        /// </summary>
        public static List<string> ExtendWithAssemblies(Dictionary<string, string> dllToPath, string assembleDirPath)
        {
            var allDlls = GetAllDllPaths(assembleDirPath);
            foreach (var dll in allDlls)
            {
                var fileName = Path.GetFileNameWithoutExtension(dll);
                if (fileName == null)
                {
                    Console.WriteLine($"Failed to get file name from {dll}");
                    continue;
                }

                // Example: with id at 0, a second "Foo.dll" in another folder is stored as "Foo0",
                // and id becomes 1.
                if (dllToPath.ContainsKey(fileName))
                {
                    fileName += GetSerialUniqueIdentifier();
                }

                dllToPath.Add(fileName, dll);
            }

            return allDlls;
        }

        private static int GetSerialUniqueIdentifier()
        {
            return id++;
        }

        /// <summary>
        /// For each entry, delegate types go into the returned map of name to assembly path. All
        /// other types go into the lookup under the entry's key.
        /// </summary>
        public static (BiLookup<string, TypeFqn>, Dictionary<string, string>) GetDeclaredTypes(Dictionary<string, string> dllToPath)
        {
            var refTypes = new BiLookup<string, TypeFqn>();
            var delegatesMap = new Dictionary<string, string>();
            foreach (var (dll, path) in dllToPath)
            {
                try
                {
                    // The module is disposed at the end of each iteration, after its types have
                    // been turned into name strings.
                    using var module = ModuleDefinition.ReadModule(path);
                    var typesAndDelegatesInAssembly = ExtendWithNested(module.Types);
                    var (typesInAssembly, delegatesInAssembly) = SplitTypes(typesAndDelegatesInAssembly);
                    var types = GetTypesFqns(typesInAssembly);
                    refTypes.AddMany(dll, types);
                    AddDelegateTypes(delegatesInAssembly, delegatesMap, path);
                }
                catch (BadImageFormatException)
                {
                    // Files Cecil cannot read as a module are skipped without notice.
                    continue;
                }
                catch (IOException)
                {
                    var errorMessage = $"Dotnet Prioritize: Error reading file: {path}";
                    Console.Error.WriteLine(errorMessage);
                    // Any IO failure aborts the whole scan rather than skipping the file.
                    throw new WsException(errorMessage);
                }
            }

            return (refTypes, delegatesMap);
        }

        private static void AddDelegateTypes(List<TypeDefinition> delegatesInAssembly, Dictionary<string, string> delegatesMap, string assembly)
        {
            // Delegates are keyed by the dotted, generic-free name, and the first assembly seen
            // wins. The same name from another path prints a warning. A repeat from the same path
            // is skipped silently.
            foreach (var delegateName in GetTypesFqns(delegatesInAssembly).Select(fqn => fqn.Fqn))
            {
                if (delegatesMap.ContainsKey(delegateName))
                {
                    if (!delegatesMap[delegateName].Equals(assembly))
                    {
                        Console.WriteLine(
                            "Warning: "+delegateName+" is declared in both " + assembly + " and " + delegatesMap[delegateName]);
                    }
                    continue;
                }

                delegatesMap.Add(delegateName, assembly);
            }
        }

        /// <summary>
        /// Example: "Ns.Outer`1/Inner`2" splits into "Ns.Outer`1" and "Inner`2". Each part loses
        /// its arity, and they rejoin as "Ns.Outer/Inner".
        /// </summary>
        private static string RemoveGeneric(TypeDefinition type)
        {
            var splitTypeName = type.FullName.Split(NestedTypeSeparator);
            return String.Join(NestedTypeSeparator, splitTypeName.Select(p => p.Split('`')[0]));
        }

        private static HashSet<TypeDefinition> ExtendWithNested(Collection<TypeDefinition> typesAndDelegatesInAssembly)
        {
            // The set removes any type that appears both at top level and in the nested results.
            var typesAndDelegates = new HashSet<TypeDefinition>(typesAndDelegatesInAssembly);
            var allNested = GetAllNested(typesAndDelegatesInAssembly);
            foreach (var nested in allNested)
            {
                typesAndDelegates.Add(nested);
            }

            return typesAndDelegates;
        }

        private static (List<TypeDefinition>, List<TypeDefinition>) SplitTypes(
            HashSet<TypeDefinition> typesAndDelegatesInAssembly)
        {
            List<TypeDefinition> delegatesInAssembly = new List<TypeDefinition>();
            List<TypeDefinition> typesInAssembly = new List<TypeDefinition>();

            foreach (var type in typesAndDelegatesInAssembly)
            {
                if (IsDelegate(type))
                {
                    delegatesInAssembly.Add(type);
                    continue;
                }

                typesInAssembly.Add(type);
            }

            return (typesInAssembly, delegatesInAssembly);
        }

        /// <summary>
        /// Only a direct base of System.MulticastDelegate counts. BaseType is null for interfaces
        /// and for System.Object itself.
        /// </summary>
        public static bool IsDelegate(TypeDefinition typeDefinition)
        {
            if (typeDefinition.BaseType == null)
            {
                return false;
            }

            return typeDefinition.BaseType.FullName == "System.MulticastDelegate";
        }

        private static IEnumerable<TypeFqn> GetTypesFqns(IEnumerable<TypeDefinition> types)
        {
            // The first argument is the generic-free name with '.' for nesting, such as
            // "Ns.Outer.Inner". The second is Cecil's full name with '+', such as
            // "Ns.Outer`1+Inner`2".
            return types.Select(type =>
                new TypeFqn(ReplaceNestedSign(RemoveGeneric(type), '.'), ReplaceNestedSign(type.FullName, '+')));
        }

        /// <summary>
        /// Each call descends one nesting level and stops at a level with no nested types. The
        /// result holds nested types of every depth but not the input types. It is lazily
        /// evaluated, so NestedTypes is read when the caller enumerates it while the module is
        /// still open.
        /// </summary>
        private static IEnumerable<TypeDefinition> GetAllNested(IEnumerable<TypeDefinition> typesInAssembly)
        {
            if (!typesInAssembly.Any())
            {
                return new LinkedList<TypeDefinition>();
            }

            var nested = typesInAssembly.SelectMany(type => type.NestedTypes);
            // Union drops duplicates between the deeper levels and the current level.
            return GetAllNested(nested).Union(nested);
        }

        private static string ReplaceNestedSign(string type, char replacement)
        {
            return type.Replace(NestedTypeSeparator, replacement);
        }

        //decompiles a single dll
        public static Dictionary<TypeFqn, HashSet<TypeFqn>> AnalyzeDll(string dllPath,
            IAssemblyResolver assemblyResolver, Dictionary<string, HashSet<string>> typeNameToFullTypeName)
        {
            var decompiler = new CSharpDecompiler(dllPath, assemblyResolver, DotGeneratorDecompilerSettings);
            // The whole module becomes one syntax tree; the visitor walks it and collects
            // TypeToUsedTypes.
            var tree = decompiler.DecompileWholeModuleAsSingleFile();
            var visitor = new AnalysisVisitor(typeNameToFullTypeName);
            tree.AcceptVisitor(visitor);

            return visitor.TypeToUsedTypes;
        }

        public static Dictionary<TypeFqn, HashSet<TypeFqn>> AnalyzeDll(string dllPath,
            IAssemblyResolver assemblyResolver, Dictionary<string, HashSet<string>> typeNameToFullTypeName,
            IEnumerable<string> typeToAnalyzeName)
        {
            // Same analysis as the overload above, but the tree holds only the listed types.
            var tree = GetSyntaxTree(dllPath, assemblyResolver, typeToAnalyzeName);
            var visitor = new AnalysisVisitor(typeNameToFullTypeName);
            tree.AcceptVisitor(visitor);

            return visitor.TypeToUsedTypes;
        }

        public static SyntaxTree GetSyntaxTree(string dllPath,
            IAssemblyResolver assemblyResolver, IEnumerable<string> typeToAnalyzeName)
        {
            var decompiler = new CSharpDecompiler(dllPath, assemblyResolver, DotGeneratorDecompilerSettings);
            return TryDecompile(decompiler, typeToAnalyzeName);
        }

        private static SyntaxTree TryDecompile(CSharpDecompiler decompiler, IEnumerable<string> typesToAnalyze)
        {
            var typeHandles = typesToAnalyze.Select(type =>
                (TypeDefinitionHandle)decompiler.TypeSystem.MainModule.GetTypeDefinition(new ICSharpCode.Decompiler.TypeSystem.FullTypeName(type)).MetadataToken);
            return decompiler.DecompileTypes(typeHandles);
        }
    }
}
