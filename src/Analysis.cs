/*
 * Finds which types an application assembly uses and follows those types into the dlls that
 * declare them, then writes the result as dot graphs and JSON maps. Run reads a JSON map of dll
 * names to paths and adds the application dll to it. It then collects every dll's declared types
 * and delegate types and analyzes the application dll. After that it works breadth-first through a
 * queue of (type, dll path) pairs, analyzing only the queued types in each dll. The per-dll usage
 * maps and a dll-level summary graph are then written as one dot file per dll, and three JSON maps
 * go to an out folder. The fields are filled in that order and later steps read them, so the steps
 * in Run must keep their order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ICSharpCode.Decompiler.Metadata;
using ICSharpCode.Decompiler.TypeSystem;
using Newtonsoft.Json;
using PrioritizeTypeDependency.Graphs;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace PrioritizeTypeDependency
{
    public class Analysis
    {
        /// <summary>
        /// Path of the JSON file that maps dll names to dll paths; ReadDllToPathMap reads it.
        /// </summary>
        private string _dllsMapFilePath;
        /// <summary>
        /// Application dll path exactly as given on the command line; exploration starts from it,
        /// and it is also stored in _dllToPath under its file name without extension.
        /// </summary>
        private string _appDll;
        private readonly string _outputDir;
        /// <summary>
        /// Dll name to dll path, built from the JSON map plus the application entry; GetDllName
        /// searches it in reverse, by value.
        /// </summary>
        private Dictionary<string, string> _dllToPath;
        private const string DllExtension = ".dll";
        private const string DotExtension = ".dot";
        private const string DotFolderName = "dots";
        private const string OutFolderName = "out";

        /// <summary>
        /// File names written under the out folder; they are public and static so other code can
        /// find the outputs.
        /// </summary>
        public static String Type2dllJsonFileName { get { return "imports.json"; } }
        public static String TypeToFullTypeNameFileName { get { return "fullTypeNames.json"; } }
        public static String DelegatesFileName { get { return "delegates.json"; } }

        List<TypeFqn> _allTypes = new List<TypeFqn>(); // for debugging
        /// <summary>
        /// Dll-level graph: one node per dll name with ".dll" added, and an edge from a using dll
        /// to each dll declaring a used type; RunVisitorAnalysis adds it to the per-dll graphs.
        /// </summary>
        private readonly DotGraph<StringNodeValue> _summaryGraph = new DotGraph<StringNodeValue>("summarygraph");

        // maps dll path to declared classes
        private BiLookup<string, TypeFqn> _dllNameToDeclaredTypes;

        // holds for every dll (by path) a list of its declared types, given by full name (FQN + full type name)        
        private Dictionary<string, HashSet<string>> _dllNameToDeclaredFullTypes;

        // holds for every dll its Fqn type to used Fqn types.        
        private Dictionary<string, Dictionary<TypeFqn, HashSet<TypeFqn>>> _dllNameToTypesToUsedTypes;

        // holds a map of delegates full names to the dll containing them (declaring assembly of any type that start behind them)
        private Dictionary<string, string> _delegateTypeToDll;

        // holds a map between used types fqn to full type names. E.g: {Outer, {Outer/Middle, Outer/Middle/Inner}}
        private Dictionary<string, HashSet<string>> _visitedTypesToFullName;

        /// <summary>
        /// Only stores the arguments; the other maps stay null until Run fills them, so the private
        /// steps cannot run before Run.
        /// </summary>
        public Analysis(String applicationDllName, String dllMapNameFullPath, String outputDir)
        {
            _dllsMapFilePath = dllMapNameFullPath;
            _appDll = applicationDllName;
            _outputDir = outputDir;
            _dllNameToTypesToUsedTypes = new Dictionary<string, Dictionary<TypeFqn, HashSet<TypeFqn>>>();
        }

        /// <summary>
        /// A WsException ends the process with exit code -1; any other exception propagates to the
        /// caller.
        /// </summary>
        public void Run()
        {
            try
            {
                ReadDllToPathMap();
                var graphs = RunVisitorAnalysis();
                OutputGraphs(graphs);
                OutputType2Dll();
                OutputFullTypeName();
                OutputDelegatesMap();
            }
            catch (WsException)
            {
                Environment.Exit(-1);
            }
        }

        private void OutputDelegatesMap()
        {
            var json = JsonConvert.SerializeObject(_delegateTypeToDll);
            File.WriteAllText(GetOutDirectory() + Path.DirectorySeparatorChar + DelegatesFileName, json);
        }

        private void OutputFullTypeName()
        {
            String pathToNameMapping = GetOutDirectory() + Path.DirectorySeparatorChar + TypeToFullTypeNameFileName;
            // Only fqns whose full type name differs from the fqn are present (see
            // GetTypeToFullTypeName), and when a set holds several names, FirstOrDefault on the
            // HashSet picks one in unspecified order.
            Dictionary<string, string> typeToFullTypeName =
                _visitedTypesToFullName.ToDictionary(d => d.Key, d => d.Value.FirstOrDefault());

            var json = JsonConvert.SerializeObject(typeToFullTypeName);
            File.WriteAllText(pathToNameMapping, json);
        }

        // output a json file maps each type, to its dll containing it.
        private void OutputType2Dll()
        {

            Dictionary<String, String> typeToDll = new Dictionary<string, string>();

            // Each pair is a type with the set of dll names declaring it; only the first dll in
            // the set is used, so a type declared in several dlls is written with one of them.
            foreach (KeyValuePair<TypeFqn, HashSet<string>> pair in _dllNameToDeclaredTypes.GetAllSecondToFirst())
            {
                TypeFqn typeFqn = pair.Key;
                HashSet<string> curDlls = pair.Value;
                if (curDlls.Any())
                {
                    string fullPathOfDll = TryGetDllPath(curDlls.First());
                    if (fullPathOfDll != null)
                    {
                        typeToDll.Add(typeFqn.ToString(), fullPathOfDll);
                    }
                }
            }
 
             
            var json = JsonConvert.SerializeObject(typeToDll);
            File.WriteAllText(GetOutDirectory() + Path.DirectorySeparatorChar + Type2dllJsonFileName, json);
        }

        /// <summary>
        /// Resolves a dll name to an absolute path, using Path.GetFullPath relative to the current
        /// working directory; returns null and logs when the name is missing or maps to null.
        /// </summary>
        private string TryGetDllPath(string dllName)
        {
            string dllPath = null;
            if (_dllToPath.ContainsKey(dllName))
            {
                dllPath = _dllToPath[dllName];
            }
            if (dllPath != null)
            {
                return Path.GetFullPath(dllPath);
            }
            Console.WriteLine("Failed to get path of " + dllName + " from dll map.");
            return null;
        }

        /// <summary>
        /// Exploration must finish before FillGraphs reads the usage maps; the summary graph is
        /// added last, after the per-dll graphs.
        /// </summary>
        private IEnumerable<IDotGraph> RunVisitorAnalysis()
        {
            ExploreTypesInDlls();
            var graphsOfAssemblies = new Dictionary<string, DotGraph<TypeFqnWithDllName>>();
            FillGraphs(graphsOfAssemblies);
            return new List<IDotGraph>(graphsOfAssemblies.Values) { _summaryGraph };
        }

       
      

        /// <summary>
        /// The HashSet removes paths that appear under several names; each remaining path gets the
        /// first name mapped to it, or the path itself. Dlls never analyzed are skipped. Every
        /// declared type becomes a node, even if it was not analyzed. Edges start only from
        /// analyzed types declared in this dll and end at nodes of the used type in each dll
        /// declaring it, so nodes from other dlls also appear in this graph, labeled with their own
        /// dll name.
        /// </summary>
        private void FillGraphs(Dictionary<string, DotGraph<TypeFqnWithDllName>> dllPathToGraph)
        {
            foreach (string dllPath in new HashSet<string>(_dllToPath.Values))
            {
                string dllName = GetDllName(dllPath) ?? dllPath;
                if (!DllWasAnalyzed(dllName))
                {
                    continue;
                }
                var typesUsageGraph = _dllNameToTypesToUsedTypes[dllName];
                DotGraph<TypeFqnWithDllName> dotGraph = GetOrPutGraph(dllPathToGraph, dllName, dllPath);
                dotGraph.AddNodesDeclaration(CreateNodes(dllName));
                // Keeps usage entries for types this dll declares; UpdateTypesDataStructures
                // registers each analyzed type as declared, so this normally matches the keys.
                List<TypeFqn> usedTypesDeclaredInCurrentDll = typesUsageGraph.Keys.Intersect(_dllNameToDeclaredTypes[dllName]).ToList();
                foreach (TypeFqn usingType in usedTypesDeclaredInCurrentDll)
                {
                    // The "<Module>" type is left out as a source of edges.
                    if (usingType.ToString().Equals("<Module>"))
                        continue;
                    if (!dotGraph.ContainsNode(GetAsLabeledNode(usingType, dllName)))
                    {
                        dotGraph.GetOrAddNode(GetAsLabeledNode(usingType, dllName));
                    }
                    foreach (TypeFqn usedType in typesUsageGraph[usingType])
                    {
                        IEnumerable<DotNode<TypeFqnWithDllName>> usedTypeDllNodes = GetOrAddTargets(_dllNameToDeclaredTypes, usedType, dotGraph);
                        foreach (var usedTypeDllNode in usedTypeDllNodes)
                        {
                            dotGraph.GetNode(GetAsLabeledNode(usingType, dllName)).AddOutgoingEdge(usedTypeDllNode);
                        }
                    }
                }
            }
        }
       

        private static TypeFqnWithDllName GetAsLabeledNode(TypeFqn type, string dllName)
        {
            return new TypeFqnWithDllName(type, dllName);
        }

        /// <summary>
        /// Lazily selected: one labeled node per type the dll declares.
        /// </summary>
        IEnumerable<TypeFqnWithDllName> CreateNodes(string dllName)
        {
            return _dllNameToDeclaredTypes[dllName].Select(type => GetAsLabeledNode(type, dllName));
        }

        private bool DllWasAnalyzed(string dllName)
        {
            return _dllNameToTypesToUsedTypes.ContainsKey(dllName);
        }


        /// <summary>
        /// Returns one node per dll declaring the used type and adds it to this graph if missing.
        /// More than one dll only causes a warning, and every one still gets a node. Delegate types
        /// give no nodes, so no edges point to them; the warning is printed before that check.
        /// </summary>
        private IEnumerable<DotNode<TypeFqnWithDllName>> GetOrAddTargets(BiLookup<string, TypeFqn> dllNameToDeclaredTypes, TypeFqn usedType, DotGraph<TypeFqnWithDllName> dotGraph)
        {
            List<string> usedDlls = dllNameToDeclaredTypes.GetBySecond(usedType).ToList();
            if (usedDlls.Count > 1)
            {
                String warning = "Unexpected: type " + usedType + " is mapped to " + string.Join(",", usedDlls) + " dlls.";
                Console.Error.WriteLine(warning);
            }

            if (_delegateTypeToDll.ContainsKey(usedType.Fqn))
            {
                return new List<DotNode<TypeFqnWithDllName>>();
            }
            var usedDllNodes = new List<DotNode<TypeFqnWithDllName>>();
            foreach (string usedDll in usedDlls)
            {
                var usedTypeWithDllLabel = GetAsLabeledNode(usedType, usedDll);
                DotNode<TypeFqnWithDllName> dotGraphNode = dotGraph.GetOrAddNode(usedTypeWithDllLabel);
                usedDllNodes.Add(dotGraphNode);
            }
            return usedDllNodes;
        }


        /// <summary>
        /// Removes every queued entry for this dll path, not just the first, and returns their
        /// types. That lets one AnalyzeDll call handle the whole batch. Because TypeFqn compares by
        /// fqn only, entries sharing an fqn collapse into one.
        /// </summary>
        private IEnumerable<TypeFqn> GetAllQueueFQNs(string currentDll,
            LinkedList<TypeQueueElement> queue)
        {
            var collectedTypes = new HashSet<TypeFqn>();
            var elementsToErase = new HashSet<TypeQueueElement>();
            foreach (var element in queue)
            {
                if (element.Assembly.Equals(currentDll))
                {
                    collectedTypes.Add(element.TypeInAssembly);
                    elementsToErase.Add(element);
                }
            }
            foreach (var element in elementsToErase)
            {
                queue.Remove(element);
            }
            return collectedTypes;
        }

        /// <summary>
        /// Breadth-first walk over (type, dll path) pairs. For example, if the application uses X
        /// declared in B.dll, (X, path of B) is queued. The next round takes B's path from the
        /// queue head and gathers every queued B type. It analyzes only those in B, merges the
        /// results and queues newly used types that have not been visited.
        /// </summary>
        private void ExploreTypesInDlls()
        {
            SetAssembliesDeclaredTypes();

            // Built once from declared types and passed to every AnalyzeDll call; the same
            // dictionary is kept below for OutputFullTypeName.
            Dictionary<string, HashSet<string>> typeToFullTypeName = GetTypeToFullTypeName();
            IAssemblyResolver resolver = GetAssemblyResolver();
            var typeInAssemblyQueue = new LinkedList<TypeQueueElement>();
            var visitedTypeInAssembly = new HashSet<TypeQueueElement>();



            // The application dll is analyzed with no type filter, unlike the queued dlls below.
            Dictionary<TypeFqn, HashSet<TypeFqn>> usedTypesInDll = DllUtils.AnalyzeDll(_appDll, resolver, typeToFullTypeName);

            UpdateVisitedAndQueue(typeInAssemblyQueue, visitedTypeInAssembly, usedTypesInDll, _appDll);

            // GetDllName(_appDll) finds the entry ReadDllToPathMap added, because that entry's
            // value is exactly _appDll.
            UpdateTypesDataStructures(usedTypesInDll, GetDllName(_appDll));
            while (typeInAssemblyQueue.Count > 0)
            {
                // Queue entries hold dll paths, and GetDllName turns them back into names for the
                // name-keyed maps.
                string currentDll = typeInAssemblyQueue.First().Assembly;

                var fqnTypesToAnalyze = GetAllQueueFQNs(currentDll, typeInAssemblyQueue);
                var allDllFQNs = ValidateTypesToDecompile(fqnTypesToAnalyze, currentDll);

                usedTypesInDll = DllUtils.AnalyzeDll(currentDll, resolver, typeToFullTypeName, allDllFQNs);

                UpdateTypesDataStructures(usedTypesInDll, GetDllName(currentDll));
                UpdateVisitedAndQueue(typeInAssemblyQueue, visitedTypeInAssembly, usedTypesInDll, currentDll);
            }

            _visitedTypesToFullName = typeToFullTypeName;
        }

        // creates type to used type mapping for the current dll if it does not exist yet
        private void InitDllTypesToUsedTypes(string dllPath)
        {
            string dllName = GetDllName(dllPath) ?? dllPath;
            if (!_dllNameToTypesToUsedTypes.ContainsKey(dllName))
            {
                _dllNameToTypesToUsedTypes.Add(dllName, new Dictionary<TypeFqn, HashSet<TypeFqn>>());
            }
        }

        // validate that we do not try to decompile types that are not present in the original dll.
        private IEnumerable<string> ValidateTypesToDecompile(
            IEnumerable<TypeFqn> allDllFQNs,
            string currentDll)
        {
            var declaredFullTypes = _dllNameToDeclaredFullTypes[GetDllName(currentDll)];
            return allDllFQNs
                .Where(t =>
                {
                    bool containsCurrentType = declaredFullTypes.Contains(t.FullTypeName);
                    if (!containsCurrentType)
                    {
                        Console.WriteLine("Type not found : " + t.FullTypeName + " in dll: " + currentDll +
                                          ". Skipping.");
                    }

                    return containsCurrentType;
                })
                .Select(dft => dft.FullTypeName);
        }

        // gets for each fqn - all matching full types as appear in the code (TypeReferenceExpression).
        private Dictionary<string, HashSet<string>> GetTypeToFullTypeName()
        {
            var fqnTypesWithDifferentFullNames = _dllNameToDeclaredTypes
                .GetAllSecondToFirst()
                .Keys
                .Where(fqn => !fqn.Fqn.Equals(fqn.FullTypeName))
                .ToList();
            var allTypes = new Dictionary<string, HashSet<string>>();
            fqnTypesWithDifferentFullNames.ForEach(f =>
            {
                if (!allTypes.ContainsKey(f.Fqn))
                {
                    allTypes.Add(f.Fqn, new HashSet<string>());
                }

                allTypes[f.Fqn].Add(f.FullTypeName);
            });
            return allTypes;
        }

        /// <summary>
        /// Marks the types just analyzed as visited under this dll path before queueing, so a type
        /// that uses itself or a sibling analyzed in the same batch is not queued again for this
        /// dll.
        /// </summary>
        private void UpdateVisitedAndQueue(
            LinkedList<TypeQueueElement> typeInAssemblyQueue,
            HashSet<TypeQueueElement> visitedTypeInAssembly,
            Dictionary<TypeFqn, HashSet<TypeFqn>> typesToUsedTypesInDll,
            string analyzedDll)
        {
            foreach (var decompiledType in typesToUsedTypesInDll.Keys)
            {
                visitedTypeInAssembly.Add(new TypeQueueElement(decompiledType, analyzedDll));
            }

            UpdateQueueWithNotVisited(typeInAssemblyQueue, visitedTypeInAssembly, typesToUsedTypesInDll);
        }

        /// <summary>
        /// Used types can repeat across the usage sets; the visited and queue checks keep each
        /// (type, path) pair in the queue at most once. LinkedList.Contains scans the whole queue
        /// for each candidate.
        /// </summary>
        private void UpdateQueueWithNotVisited(
            LinkedList<TypeQueueElement>
                typeInAssemblyQueue,
            HashSet<TypeQueueElement>
                visitedTypeInAssembly,
            Dictionary<TypeFqn, HashSet<TypeFqn>> typesToUsedTypesInDll)
        {
            var usedTypes = typesToUsedTypesInDll.Values.SelectMany(t => t);            
            foreach (var usedType in usedTypes)
            {
                var assembliesOfType = new List<string>();
                if (!_delegateTypeToDll.ContainsKey(usedType.Fqn) && GetAssemblyForType(usedType, assembliesOfType))
                {
                    foreach (var assembly in assembliesOfType)
                    {
                        var usedTypeWithAssembly = new TypeQueueElement(usedType, assembly);
                        if (!visitedTypeInAssembly.Contains(usedTypeWithAssembly) &&
                            !typeInAssemblyQueue.Contains(usedTypeWithAssembly))
                        {
                            typeInAssemblyQueue.AddLast(usedTypeWithAssembly);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Linear reverse lookup with exact, case-sensitive string comparison; returns null when no
        /// name maps to the path, and the first name in enumeration order when several do.
        /// </summary>
        public string GetDllName(string dllPath)
        {
            return _dllToPath.FirstOrDefault(record => record.Value.Equals(dllPath)).Key;
        }

        private string GetCurrentAssemblyPath(string assembly)
        {
            if (File.Exists(assembly)) // app assembly is given with full path 
            {
                return assembly;
            }
            return _dllToPath[assembly];
        }

        private List<string> GetUnvisitedAssembliesOfUsedTypes(
            List<string> visitedAssemblies,
            Dictionary<TypeFqn, HashSet<TypeFqn>>
                typesToUsedTypesInDll)
        {
            var unvisitedUsedAssemblies = new HashSet<string>();
            var usedTypes = typesToUsedTypesInDll.Values.SelectMany(x => x).Distinct();
            foreach (var usedType in usedTypes)
            {                
                var assembliesOfType = new List<string>();
                if (GetAssemblyForType(usedType, assembliesOfType))
                {
                    assembliesOfType.ForEach(ass =>
                    {
                        if (!visitedAssemblies.Contains(ass))
                        {
                            unvisitedUsedAssemblies.Add(ass);
                        }
                    });
                }
            }
            return unvisitedUsedAssemblies.ToList();
        }
        /// <summary>
        /// Adds the path of each declaring dll whose declared full names contain this type's full
        /// name. The full-name check is needed because lookup by TypeFqn matches on fqn alone.
        /// Returns false for delegates, for types with no declaring dll, and at the first declaring
        /// dll missing from the path map, which can leave some paths already added. Returns true
        /// even when no path was added.
        /// </summary>
        private bool GetAssemblyForType(TypeFqn type, List<string> assembliesOfType)
        {
            if (_delegateTypeToDll.ContainsKey(type.Fqn))
            {
                return false;
            }
            List<string> dllNames = _dllNameToDeclaredTypes.GetBySecond(type).ToList();
            if (!dllNames.Any())
            {
                Console.WriteLine(String.Format("Missing assembly for {0}. Skipping.", type));
                return false;
            }

            foreach (string dllName in dllNames)
            {
                if (!_dllToPath.ContainsKey(dllName))
                {
                    Console.WriteLine(String.Format("Invalid dll {0} for type {1}. Skipping.", dllName, type));
                    return false;
                }


                // _dllNameToDeclaredFullTypes is a snapshot from SetAssembliesDeclaredTypes, so
                // types registered later by UpdateTypesDataStructures are not found here.
                if (_dllNameToDeclaredFullTypes[dllName].Contains(type.FullTypeName))
                {
                    assembliesOfType.Add(_dllToPath[dllName]);
                }
            }
            return true;
        }


        /// <summary>
        /// Item1 links dll names with their declared types in both directions, and Item2 maps
        /// delegate full names to dlls. The per-dll sets of full type names are derived once from
        /// Item1.
        /// </summary>
        private void SetAssembliesDeclaredTypes()
        {
            var dllToFqnType = DllUtils.GetDeclaredTypes(_dllToPath);
            _dllNameToDeclaredTypes = dllToFqnType.Item1;
            _delegateTypeToDll = dllToFqnType.Item2;
            _dllNameToDeclaredFullTypes = _dllNameToDeclaredTypes.GetAllFirstToSecond().ToDictionary(d => d.Key,
                d => d.Value.Select(type => type.FullTypeName).ToHashSet());
        }

        /// <summary>
        /// Merges one analysis result into the dll's usage map, adding used types to any set that
        /// already exists. It registers each analyzed type as declared by this dll if missing and
        /// adds summary edges for every used type.
        /// </summary>
        private void UpdateTypesDataStructures(Dictionary<TypeFqn, HashSet<TypeFqn>> updates, string dllName)
        {
            InitDllTypesToUsedTypes(dllName);
            var typesUsageGraph = _dllNameToTypesToUsedTypes[dllName];
            // update all data structures
            foreach (var pair in updates)
            {
                TypeFqn type = pair.Key;
                HashSet<TypeFqn> usedTypes = pair.Value;

                _allTypes.Add(type);

                _allTypes.AddRange(usedTypes);

                if (!_dllNameToDeclaredTypes[dllName].Contains(type))
                {
                    _dllNameToDeclaredTypes.Add(dllName, type);
                }
                if (!typesUsageGraph.ContainsKey(type))
                {
                    typesUsageGraph.Add(type, new HashSet<TypeFqn>());
                }
                HashSet<TypeFqn> usedTypesForType = typesUsageGraph[type];
                foreach (var usedType in usedTypes)
                {
                    usedTypesForType.Add(usedType);
                    UpdateSummaryGraph(usedType, dllName);
                }
            }
        }

        /// <summary>
        /// Adds an edge from the using dll to every dll declaring the used type, including a
        /// self-edge when that is the same dll; a type with no declaring dll adds only the using
        /// node.
        /// </summary>
        private void UpdateSummaryGraph(TypeFqn usedType, string dllName)
        {
            DotNode<StringNodeValue> usingDllNode = _summaryGraph.GetOrAddNode(GetNodeNameWithFileExtension(dllName));
            foreach (string usedDllName in _dllNameToDeclaredTypes.GetBySecond(usedType))
            {
                DotNode<StringNodeValue> usedDllNode = _summaryGraph.GetOrAddNode(GetNodeNameWithFileExtension(usedDllName));
                usingDllNode.AddOutgoingEdge(usedDllNode);
            }
        }

      

        private static StringNodeValue GetNodeNameWithFileExtension(string dllName)
        {
            return new StringNodeValue(dllName + DllExtension);
        }

        public IAssemblyResolver GetAssemblyResolver()
        {            
            return GetAssemblyResolver(_appDll, _dllToPath);
        }

        public IAssemblyResolver GetAssemblyResolver(string appDll, Dictionary<string, string> dllToPath)
        {
            var frameworkName = Assembly.GetEntryAssembly()?.GetCustomAttribute<System.Runtime.Versioning.TargetFrameworkAttribute>()?.FrameworkName;
            var resolver = new UniversalAssemblyResolver(appDll, false, frameworkName, null, PEStreamOptions.Default, MetadataReaderOptions.ApplyWindowsRuntimeProjections); 
            
            dllToPath.Values.ToList().ForEach(dllPath =>
            {
                resolver.AddSearchDirectory(Path.GetDirectoryName(dllPath));
            });
            return resolver;
        }

        /// <summary>
        /// Graphs are keyed by lowercased path, so paths that differ only in case share one graph;
        /// the graph is named after the dll name and carries the path as a comment.
        /// </summary>
        private DotGraph<TypeFqnWithDllName> GetOrPutGraph(Dictionary<string, DotGraph<TypeFqnWithDllName>> dllPathToGraph, string dllName, string dllPath)
        {
            var lowerCasedPathKey = dllPath.ToLower();
            if (!dllPathToGraph.TryGetValue(lowerCasedPathKey, out DotGraph<TypeFqnWithDllName> dotGraph))
            {
                dotGraph = new DotGraph<TypeFqnWithDllName>(dllName);
                dotGraph.Comment = GetDllPathAsComment(dllPath);
                dllPathToGraph.Add(lowerCasedPathKey, dotGraph);
            }
            return dotGraph;
        }

        private static string GetDllPathAsComment(string dllPath)
        {
            return "// Path: " + dllPath;
        }

        /// <summary>
        /// The application entry is keyed by file name without extension and overwrites any JSON
        /// entry with that name; for example, "bin/App.dll" becomes key "App" with value
        /// "bin/App.dll", unchanged.
        /// </summary>
        private void ReadDllToPathMap()
        {
            _dllToPath = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_dllsMapFilePath));
            var cleanAppDllName = GetCleanAppDllName(_appDll);
            _dllToPath[cleanAppDllName] = _appDll;
        }

        private string GetCleanAppDllName(string dll)
        {
            return Path.GetFileNameWithoutExtension(dll);
        }

        /// <summary>
        /// Graphs with no nodes are not written; a null output directory sends the dot text to the
        /// console instead. Main rejects a missing directory, so null only comes from direct
        /// construction.
        /// </summary>
        private void OutputGraphs(IEnumerable<IDotGraph> graphs)
        {
            graphs.Where(graph => graph.GetNodes().Any()).ToList().ForEach(graph =>
            {
                if (_outputDir != null)
                {
                    OutputToDotDirectory(graph);
                }
                else
                {
                    OutputToConsole(graph);
                }
            });
        }

        /// <summary>
        /// Writes the graph's dot text to a file named after its label, and throws when the label
        /// is null or empty.
        /// </summary>
        private void OutputToDotDirectory(IDotGraph graph)
        {
            String label = graph.GetName();
            if (string.IsNullOrEmpty(label))
            {

                throw new ArgumentException("graph does not have legal label");
            }
            StreamWriter file = new StreamWriter(GetDotFilePath(label));
            file.Write(graph.ToString());
            file.Close();
        }

        private String GetDotFilePath(String graphLabel)
        {
            String dotDir = Path.Combine(_outputDir, DotFolderName);
            if (!Directory.Exists(dotDir))
            {
                Directory.CreateDirectory(dotDir);
            }
            // For example, output dir "o" and label "Lib" give "o/dots/Lib.dll.dot"; the summary
            // graph becomes "summarygraph.dll.dot".
            return dotDir + Path.DirectorySeparatorChar + graphLabel + DllExtension + DotExtension;
        }

        /// <summary>
        /// Creates the out folder on first use; Path.Combine throws when _outputDir is null.
        /// </summary>
        private String GetOutDirectory()
        {
            String outDir = Path.Combine(_outputDir, OutFolderName);
            if (!Directory.Exists(outDir))
            {
                Directory.CreateDirectory(outDir);
            }
            return outDir;
        }

        private void OutputToConsole(IDotGraph graph)
        {
            Console.Write(graph.ToString());
        }

        /// <summary>
        /// Expects the application dll path, the dll-to-path JSON file and the output directory.
        /// With fewer than three arguments, or invalid input, it prints a message and returns
        /// normally.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: <applicationDllPath> <dllToPathJsonFile> <dotOutputDir>.");
            }
            else
            {
                var applicationDllName = args[0];
                var dllMapName = args[1];
                var outputDir = args[2];
                if (IsInputValid(applicationDllName, dllMapName, outputDir))
                {
                    new Analysis(applicationDllName, dllMapName, outputDir).Run();
                }
            }
        }

        /// <summary>
        /// Checks the inputs in order and reports only the first one that fails.
        /// </summary>
        private static bool IsInputValid(string applicationDllName, string dllMapName, string outputDir)
        {
            if (!File.Exists(applicationDllName))
            {
                Console.WriteLine("ApplicationDllName does not exist : " + applicationDllName);
                return false;
            }
            if (!File.Exists(dllMapName))
            {
                Console.WriteLine("DllMapName does not exist : " + dllMapName);
                return false;
            }

            if (!Directory.Exists(outputDir))
            {
                Console.WriteLine("OutputDir does not exist : " + outputDir);
                return false;
            }
            return true;
        }

    }



    /// <summary>
    /// Equality and hash use only Fqn, so two types with the same fqn but different full type names
    /// are one key in sets, dictionaries, Intersect and Contains. Changing FullTypeName does not
    /// affect the hash. Fqn must not be null.
    /// </summary>
    public class TypeFqn
    {
        public string FullTypeName { get; set; }
        public string Fqn { get; }

        public TypeFqn(string fqn, string fullTypeName)
        {
            Fqn = fqn;
            FullTypeName = fullTypeName;
        }
        public override bool Equals(Object obj)
        {
            if (!(obj is TypeFqn))
            {
                return false;
            }
            TypeFqn typeFqn = (TypeFqn)obj;
            return Fqn.Equals(typeFqn.Fqn); // equaling by full name is not certified.
        }

        public override int GetHashCode()
        {
            return Fqn.GetHashCode();
        }

        public override string ToString()
        {
            return Fqn;
        }
    }

    /// <summary>
    /// A type paired with a dll path; equal only when both match, and used as the unit of the
    /// exploration queue and visited set. Its public fields must not change after it is added to a
    /// set.
    /// </summary>
    public class TypeQueueElement
    {
        public string Assembly;
        public TypeFqn TypeInAssembly;

        public TypeQueueElement(TypeFqn type, string assembly)
        {
            Assembly = assembly;
            TypeInAssembly = type;
        }

        public override bool Equals(Object obj)
        {
            if (!(obj is TypeQueueElement))
            {
                return false;
            }
            TypeQueueElement typeQueueElement = (TypeQueueElement)obj;
            return Assembly.Equals(typeQueueElement.Assembly) && TypeInAssembly.Equals(typeQueueElement.TypeInAssembly);
        }

        public override int GetHashCode()
        {
            // Combines both hashes: (7*31 + assemblyHash)*31 + typeHash, that is (217 +
            // assemblyHash)*31 + typeHash.
            return (((7 * 31) + Assembly.GetHashCode()) * 31) + TypeInAssembly.GetHashCode();
        }
    }

}
