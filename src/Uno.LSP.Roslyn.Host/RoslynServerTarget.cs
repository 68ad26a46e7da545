/*
 * Serves XAML completion queries over JSON-RPC from a Roslyn compilation of one project, and keeps
 * that compilation current while the project's files change. Initialization compiles once; then a
 * background loop watches every directory holding a relevant project file. The loop waits for the
 * first matching change, recompiles (patching the project for C# files, otherwise reloading it)
 * and waits again. Each compile builds a new SharedState with the compilation, an
 * xmlns-to-CLR-namespace map from XmlnsDefinition attributes and a namespace-to-types map, and
 * swaps it in whole. Every query reads that state once and resolves XAML names through both maps,
 * returning an empty result while no valid state exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;
using Uno.Disposables;
using Uno.LSP.Roslyn.Extensions;
using Uno.LSP.Roslyn.Helpers;
using Uno.LSP.Roslyn.Messages;

namespace Uno.LSP.Roslyn;

/// <summary>
/// Holds the two pieces of mutable data behind the RPC methods: the current state snapshot and the
/// live set of file watchers.
/// </summary>
internal class RoslynServerTarget : IRoslynServer
{
	/// <summary>
	/// Extensions without the leading dot, matched against a changed file's extension to decide
	/// whether the watched file list must be rebuilt.
	/// </summary>
	private static readonly string[] MsbuildExtensions = { "targets", "props", "csproj", "projitems", "shproj" };
	/// <summary>
	/// Path suffixes of imported MSBuild files whose changes are watched; they are matched with
	/// EndsWith, so ".projitems" covers any shared-project import.
	/// </summary>
	private readonly string[] ImportsToWatch = { "Directory.Build.props", "Directory.Build.targets", ".projitems", ".nuget.g.props", ".nuget.g.targets" };
	/// <summary>
	/// MSBuild item types whose files are watched; each item contributes its FullPath metadata.
	/// </summary>
	private readonly string[] ItemTypesToWatch = { "Compile", "Page", "EmbeddedResource", "Content", "PRIResource", "ApplicationDefinition", "LinkerDescriptor" };

	/// <summary>
	/// Null whenever the watchers must be built: before the first setup, after a failed setup, and
	/// after a project-level file changed.
	/// </summary>
	private CompositeDisposable? _projectWatchers;
	/// <summary>
	/// Starts empty, so IsValid is false and every query returns an empty result until the first
	/// compile succeeds.
	/// </summary>
	private SharedState _sharedState = new();
	private readonly RoslynServer _server;
	private readonly IServiceProvider _serviceProvider;
	private readonly ILogger<RoslynServerTarget> _logger;

	public RoslynServerTarget(RoslynServer server, IServiceProvider serviceProvider)
	{
		_server = server;
		_serviceProvider = serviceProvider;
		_logger = _serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<RoslynServerTarget>();
	}

	/// <summary>
	/// Without a ProjectPath nothing starts and Result keeps its default. A compile that produces
	/// no compilation is only logged, so Result can be true with no usable state. Thrown exceptions
	/// are returned as text instead of failing the call.
	/// </summary>
	[JsonRpcMethod("initialize")]
	public async Task<InitializeReturn> InitializeAsync(InitializeParams initializeParams)
	{
		_logger.LogTrace("RoslynServerTarget.InitializeAsync");

		var ret = new InitializeReturn();
		try
		{
			if (initializeParams?.ProjectPath is { } projectPath)
			{
				var configuration = initializeParams.Configuration;
				var targetFramework = initializeParams.TargetFramework;

				await StartCompilationLoopAsync(projectPath, configuration, targetFramework);
				ret.Result = true;
			}
		}
		catch (Exception ex)
		{
			_logger.LogError($"RoslynServerTarget.Failed: {ex}");
			ret.Exception = ex.ToString();
		}

		return ret;
	}

	[JsonRpcMethod("exit")]
	public void Exit()
	{
		_logger.LogTrace("RoslynServerTarget.Exit");
		_server.Exit();
	}

	/// <summary>
	/// Lists types whose name starts with p.Name, ignoring case, across every CLR namespace the
	/// xmlns maps to. A null Name matches every type. Matches from all those namespaces are merged
	/// and sorted by name.
	/// </summary>
	[JsonRpcMethod("findTypeNameStartingWith")]
	public async Task<FindTypeNameStartingWithResult> FindTypeNameStartingWithAsync(FindTypeNameStartingWithParams p)
	{
		_logger.LogTrace("RoslynServerTarget.FindTypeNameStartingWithAsync");
		var result = new FindTypeNameStartingWithResult();
		var currentState = _sharedState;
		if (p.XmlNs is not null && currentState.KnownNamespaces is not null && currentState.Compilation is not null && currentState.TypeNamespaceLookup is not null)
		{
			var namespaces = GetNamespaces(p.XmlNs, currentState);

			var symbols = new List<RoslynSymbol>();
			foreach (var ns in namespaces)
			{
				if (currentState.TypeNamespaceLookup.TryGetValue(ns, out var types))
				{
					var matches = types
						.Where(t => t.Name.StartsWith(p.Name ?? "", StringComparison.OrdinalIgnoreCase))
						.Select(t =>
							new RoslynSymbol
							{
								Name = t.Name,
								Namespace = t.ContainingNamespace.ToDisplayString(),
								SymbolType = t.TypeKind.ToString()
							});
	
					symbols.AddRange(matches);
				}
			}

			result.Symbols = symbols.OrderBy(s => s.Name).ToArray();
		}

		return result;
	}

	/// <summary>
	/// Offers every namespace path in the compilation, dotted from the root, whose text starts with
	/// p.Name ignoring case. Name and Namespace both carry that full path.
	/// </summary>
	[JsonRpcMethod("findNamespacesStartingWith")]
	public async Task<FindNamespacesStartingWithResult> FindNamespacesStartingWithAsync(FindNamespacesStartingWithParams p)
	{
		_logger.LogTrace("RoslynServerTarget.FindNamespacesStartingWithAsync");
		var result = new FindNamespacesStartingWithResult();
		var currentState = _sharedState;
		if (currentState.IsValid())
		{
			var symbols = new List<RoslynSymbol>();

			var matches = GetAllNamespaces(currentState.Compilation.GlobalNamespace)
				.Where(n => n.StartsWith(p.Name ?? "", StringComparison.OrdinalIgnoreCase))
				.Distinct()
				.Select(t =>
					new RoslynSymbol
					{
						Name = t.ToString(),
						Namespace = t.ToString(),
						SymbolType = SymbolKind.Namespace.ToString()
					});
	
			symbols.AddRange(matches);
			result.Symbols = symbols.OrderBy(s => s.Name).ToArray();
		}

		return result;
	}

	/// <summary>
	/// Resolves p.TypeName by exact, case-sensitive name in each CLR namespace of p.XmlNs. It
	/// returns that type's public instance properties, then its events, whose names start with
	/// p.PropertyName; each group is sorted. When several namespaces hold a type of that name, the
	/// last one's result replaces the others. An empty XmlNs returns nothing.
	/// </summary>
	public async Task<FindTypeMemberNameStartingWithResult> FindTypeMemberNameStartingWithAsync(FindTypeMemberNameStartingWithParams p)
	{
		_logger.LogTrace("RoslynServerTarget.FindTypeMemberNameStartingWithAsync");

		var result = new FindTypeMemberNameStartingWithResult();
		var currentState = _sharedState;
		if (currentState.IsValid())
		{
			if (p.XmlNs is {Length: > 0})
			{
				var namespaces = GetNamespaces(p.XmlNs, currentState);
				foreach (var ns in namespaces)
				{
					if (currentState.TypeNamespaceLookup.TryGetValue(ns, out var types))
					{
						var type = types.FirstOrDefault(t => t.Name.Equals(p.TypeName ?? ""));
						if (type is not null)
						{
							var properties = AsRoslynSymbol(p.PropertyName, type.GetAllProperties());
							var events = AsRoslynSymbol(p.PropertyName, type.GetAllEvents());
							result.Symbols = properties.Concat(events).ToArray();
						}
					}
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Walks the namespace tree depth first, yielding each path relative to the given namespace.
	/// For System containing Collections containing Generic it yields "System",
	/// "System.Collections" and "System.Collections.Generic". The starting namespace adds no
	/// segment of its own.
	/// </summary>
	private IEnumerable<string> GetAllNamespaces(INamespaceSymbol namespaceSymbol)
	{
		foreach (var symbol in namespaceSymbol.GetNamespaceMembers())
		{
			yield return symbol.Name;
			foreach (var nestedNamespace in GetAllNamespaces(symbol))
			{
				yield return symbol.Name + "." + nestedNamespace;
			}
		}
	}

	/// <summary>
	/// Suggests values for attribute p.PropertyName on element p.TypeName. A known xmlns is tried
	/// through each of its CLR namespaces, and each successful try overwrites Symbols. An unknown
	/// one is used directly as a CLR namespace.
	/// </summary>
	public async Task<FindTypeMemberValuesResult> FindTypeMemberValuesAsync(FindTypeMemberValuesParams p)
	{
		_logger.LogTrace("RoslynServerTarget.FindTypeMemberValuesAsync");
		var result = new FindTypeMemberValuesResult();
		var currentState = _sharedState;
		if (currentState.IsValid() && p.XmlNs is not null)
		{
			if (currentState.KnownNamespaces.TryGetValue(p.XmlNs, out var values))
			{
				foreach (var x in values)
				{
					var clrNamespace = x.Namespace;
					FindTypeMemberValues(p, result, currentState, clrNamespace);
				}
			}
			else
			{
				FindTypeMemberValues(p, result, currentState, p.XmlNs);
			}
		}

		return result;
	}

	/// <summary>
	/// Acts only when the attribute name matches exactly one public instance property or event,
	/// ignoring case. An enum property yields its fields, which are the enum's members. A bool
	/// yields True and False, and any other special type such as string or int yields an empty
	/// list. Other property types leave Symbols untouched.
	/// </summary>
	private static void FindTypeMemberValues(FindTypeMemberValuesParams p, FindTypeMemberValuesResult result, SharedState currentState, string clrNamespace)
	{
		if (currentState.IsValid() && currentState.TypeNamespaceLookup.TryGetValue(clrNamespace, out var types))
		{
			var type = types.FirstOrDefault(t => t.Name.Equals(p.TypeName ?? ""));
			if (type is not null)
			{
				var properties = AsSymbol(p.PropertyName, type.GetAllProperties()).ToArray();
				var events = AsSymbol(p.PropertyName, type.GetAllEvents()).ToArray();

				if (properties.Length == 1)
				{
					var pr = properties[0] as IPropertySymbol;
					if (pr is not null && pr.Type.TypeKind == TypeKind.Enum)
					{
						var enumValues = pr.Type.GetMembers().Where(m => m.Kind == SymbolKind.Field).ToArray();
						result.Symbols = enumValues.Select(m => new RoslynSymbol { Name = m.Name, SymbolType = m.Kind.ToString() }).ToArray();
					}

					// An enum type has SpecialType None, so this block does not replace the enum
					// members set just above.
					if (pr?.Type.SpecialType is not SpecialType.None)
					{
						result.Symbols = pr?.Type.SpecialType is SpecialType.System_Boolean
							? new[] { new RoslynSymbol { Name = "True", SymbolType = typeof(bool).FullName! }, new RoslynSymbol { Name = "False", SymbolType = typeof(bool).FullName! } }
							: Array.Empty<RoslynSymbol>();
					}
				}

				// For a single event, the candidates are instance methods of the code-behind class
				// whose return type and parameter types have the same full metadata names, in
				// order, as the delegate's Invoke. This runs after the property branch, so a name
				// matching both a property and an event ends with the event result.
				if (events.Length == 1)
				{
					if (p.DocumentClassName is { } xamlComponentTypeName)
					{
						if (events[0] is IEventSymbol { Type: INamedTypeSymbol { DelegateInvokeMethod: { } invokeMethod } })
						{
							var parameters = invokeMethod.Parameters;
							var parameterTypes = parameters.Select(parameter => parameter.Type.GetFullMetadataName()).ToArray();
							var returnType = invokeMethod.ReturnType.GetFullMetadataName();


							var xamlComponent = currentState.Compilation.GetTypeByMetadataName(xamlComponentTypeName);
							var eventHandlersMatchingSignature = xamlComponent?
								.GetMethods()
								.Where(m => !m.IsStatic)
								.Where(m => m.ReturnType.GetFullMetadataName() == returnType)
								.Where(m => m.Parameters
									.Select(parameter => parameter.Type.GetFullMetadataName())
									.SequenceEqual(parameterTypes)
								);

							result.IsEvent = true;
							// An unresolved document class gives an empty array, with IsEvent
							// still set.
							result.Symbols = eventHandlersMatchingSignature?.Select(m => new RoslynSymbol { Name = m.Name, SymbolType = m.Kind.ToString() }).ToArray() ?? Array.Empty<RoslynSymbol>();
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Suggests x:Bind paths. The source is the x:DataType type (DataTypeName in DataTypeNs) when
	/// it resolves and yields suggestions. Otherwise it is the document's code-behind class, found
	/// by metadata name. A missing TypeName or XmlNs returns an empty result.
	/// </summary>
	public async Task<FindXBindResult> FindXBindAsync(FindXBindParams p)
	{
		_logger.LogTrace("RoslynServerTarget.FindXBind");
		var result = new FindXBindResult();

		var currentState = _sharedState;

		if (p.TypeName == null || p.XmlNs == null)
		{
			return result;
		}

		if (p.DataTypeName is not null)
		{
			var bindingDataType = GetNamedTypeByNameAndNamespace(p.DataTypeName, p.DataTypeNs, currentState);
			if (bindingDataType != null)
			{
				result.Symbols = GetXBindSuggestionsFromSourceType(bindingDataType, p, currentState);
			}
		}

		// Symbols is still null when the data type did not resolve, or the attribute matched
		// neither exactly one property nor exactly one event.
		if (p.DocumentClassName is { } doc && result.Symbols == null)
		{
			var documentType = currentState.Compilation?.GetTypeByMetadataName(doc);

			if (documentType is not null)
			{
				result.Symbols = GetXBindSuggestionsFromSourceType(documentType, p, currentState);
			}
		}

		return result;
	}
	
	/// <summary>
	/// Lists attached properties offered by p.TypeName. A name X qualifies when the type has a
	/// public static property XProperty and a public static method GetX, but no public instance
	/// property X. For Grid with RowProperty and GetRow but no instance Row, "Row" is offered. Only
	/// registered xmlns are searched, and a later namespace holding the type replaces an earlier
	/// result.
	/// </summary>
	public async Task<FindAttachedPropertiesResult> FindAttachedPropertiesAsync(FindAttachedPropertiesParams p)
	{
		_logger.LogTrace("RoslynServerTarget.FindAttachedPropertiesAsync");

		var result = new FindAttachedPropertiesResult();
		var currentState = _sharedState;
		if (currentState.IsValid())
		{
			if (p.XmlNs is { } && currentState.KnownNamespaces.TryGetValue(p.XmlNs, out var values))
			{
				foreach (var x in values)
				{
					var clrNamespace = x.Namespace;
					if (currentState.TypeNamespaceLookup.TryGetValue(clrNamespace, out var types))
					{
						var type = types.FirstOrDefault(t => t.Name.Equals(p.TypeName ?? ""));
						if (type is not null)
						{

							var dependencyProperties = type
									.GetAllProperties()
									.Where(s => s.DeclaredAccessibility == Accessibility.Public &&
												s.IsStatic &&
												s.Name.EndsWith("Property")
									)
									.Select(s => s.Name[..^"Property".Length])
									.ToList();

							var standardProps = type
								.GetAllProperties()
								.Where(s => s.DeclaredAccessibility == Accessibility.Public &&
											!s.IsStatic)
								.ToLookup(s => s.Name);

							var methods = type
								.GetAllMethods()
								.Where(m => m.DeclaredAccessibility == Accessibility.Public &&
											m.IsStatic &&
											m.Name.StartsWith("Get")
								)
								.ToLookup(m => m.Name[3..]);

							var matches = new List<RoslynSymbol>();
							foreach (var expected in dependencyProperties)
							{
								if (!standardProps.Contains(expected) && methods.Contains(expected))
								{
									matches.Add(
										new RoslynSymbol
											{
												Name = expected,
												SymbolType = SymbolKind.Property.ToString()
											});
								}
							}

							result.Symbols = matches.ToArray();
						}
					}
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Resolves the element type, then inspects the attribute it names. For a single property, it
	/// offers the source type's explicitly declared properties and fields. For a single event, it
	/// offers source instance methods with no parameters. It also offers methods with the
	/// delegate's parameter count where DerivesFromType holds from each event parameter type to the
	/// method's parameter at that position. Null lets FindXBindAsync try its fallback source.
	/// </summary>
	private RoslynSymbol[]? GetXBindSuggestionsFromSourceType(INamedTypeSymbol xBindSourceType,
		FindXBindParams p, SharedState sharedState)
	{
		var type = GetNamedTypeByNameAndNamespace(p.TypeName ?? "", p.XmlNs, sharedState);

		if (type == null)
		{
			return null;
		}

		var properties = AsXBindSymbol(p.PropertyName, type.GetAllProperties()).ToArray();
		var events = AsXBindSymbol(p.PropertyName, type.GetAllEvents()).ToArray();

		if (properties.Length == 1)
		{
			var props = xBindSourceType
					.GetProperties()
					.Where(k => !k.IsImplicitlyDeclared)
					.Select(n => new RoslynSymbol { Name = n.Name, SymbolType = n.Kind.ToString() });

			var fields = xBindSourceType
				.GetFields()
				.Where(f => !f.IsImplicitlyDeclared)
				.Select(f => new RoslynSymbol { Name = f.Name, SymbolType = f.Kind.ToString() });

			return props.Union(fields).ToArray();
		}

		if (events.Length == 1)
		{
			if (events[0] is IEventSymbol { Type: INamedTypeSymbol { DelegateInvokeMethod: { } invokeMethod } })
			{
				var parameters = invokeMethod.Parameters;

				// Constructors, destructors, accessors and compiler-generated methods are
				// excluded, leaving only methods a binding can name.
				var xBindDataTypeMethods = xBindSourceType
					.GetMethods()
					.Where(m => !m.IsStatic && !m.IsImplicitlyDeclared && !m.IsConstructorOrDestructor() && m.MethodKind is not MethodKind.PropertyGet and not MethodKind.PropertySet)
					.Where(m => m.Parameters.Length is 0);

				var typeXBindMethodsMatchingSignature = xBindSourceType
					.GetMethods()
					.Where(m => !m.IsStatic && !m.IsImplicitlyDeclared && !m.IsConstructorOrDestructor() && m.MethodKind is not MethodKind.PropertyGet and not MethodKind.PropertySet)
					.Where(m => m.Parameters.Length == invokeMethod.Parameters.Length)
					.Where(m => m.Parameters.Zip(parameters).All(ps => ps.Second.Type.DerivesFromType(ps.First.Type)));

				return xBindDataTypeMethods
					.Union(typeXBindMethodsMatchingSignature)
					.Distinct()
					.Select(m => new RoslynSymbol { Name = m.Name, SymbolType = m.Kind.ToString() })
					.ToArray();
			}
		}

		return null;
	}

	/// <summary>
	/// Searches the CLR namespaces mapped to the xmlns first, with an exact, case-sensitive name;
	/// the first hit wins. Failing that, the xmlns is treated as a CLR namespace: "MyApp.Controls"
	/// with "Card" looks up metadata name "MyApp.Controls.Card". Returns null without an xmlns or a
	/// valid state.
	/// </summary>
	private INamedTypeSymbol? GetNamedTypeByNameAndNamespace(string typeName, string? xmlns, SharedState currentState)
	{
		if (xmlns is { } && currentState.IsValid())
		{
			if (currentState.KnownNamespaces.TryGetValue(xmlns, out var namespaces))
			{
				foreach (var ns in namespaces)
				{
					if (currentState.TypeNamespaceLookup.TryGetValue(ns.Namespace, out var type))
					{
						var match = type.FirstOrDefault(t => t.Name.Equals(typeName));
						if (match is not null)
						{
							return match;
						}
					}
				}
			}

			var fullName = $"{xmlns}.{typeName}";
			return currentState.Compilation.GetTypeByMetadataName(fullName);
		}

		return null;
	}

	/// <summary>
	/// An xmlns with XmlnsDefinition registrations maps to their CLR namespaces. Any other string
	/// is taken as a CLR namespace name itself.
	/// </summary>
	private string[] GetNamespaces(string xmlNs, SharedState sharedState)
	{
		if (sharedState.KnownNamespaces.TryGetValue(xmlNs, out var matchedTypes))
		{
			return matchedTypes.Select(n => n.Namespace).ToArray();
		}

		return new[] { xmlNs };
	}

	/// <summary>
	/// Patches the existing project instead of reloading when a state exists and the change is a
	/// .cs file. The document at that exact path is removed and, unless the file was deleted,
	/// re-added with its text read from disk. Any other change, and the first call, reload project
	/// and workspace from disk. If no compilation results, the error is logged and the current
	/// state stays.
	/// </summary>
	private async Task CompileAsync(string projectPath, string configuration, string targetFramework, FileChangedEvent? changedFile = default)
	{
		var project = _sharedState?.Project;
		var workspace = _sharedState?.Workspace;
		var incremental = false;
		if (project is not null && changedFile is not null)
		{
			// See if we can do an incremental compile
			if (Path.GetExtension(changedFile.FilePath)?.ToLowerInvariant() == ".cs")
			{
				// Paths are compared as exact strings, so a file not found under the same spelling
				// is only added, not replaced.
				var doc = project.Documents.FirstOrDefault(d => d.FilePath == changedFile.FilePath);

				if (doc != null)
				{
					project = project.RemoveDocument(doc.Id);
				}
				else
				{
					_logger.LogInformation($"Couldn't find document [{changedFile.FilePath}] in the compiler workspace.");
				}

				if (!changedFile.Deleted)
				{
					// ReadDocumentAsync throws once its retries run out; that ends this compile,
					// and the exception reaches the watch loop's handler.
					var newDoc = project.AddDocument(Path.GetFileName(changedFile.FilePath), await ReadDocumentAsync(changedFile.FilePath), filePath: changedFile.FilePath);
							
					project = newDoc.Project;
				}

				incremental = true;
			}
		}

		if (!incremental)
		{
			(project, workspace) = await RoslynHelper.LoadProjectAsync(_logger, projectPath, configuration, targetFramework);
		}

		var comp = await project.GetCompilationAsync();
		if (comp is not null)
		{

			var knownNamespaces = BuildKnownNamespaces(comp);
			var typesByNamespace = BuildTypesByNamespaceLookup(comp);
			var currentState = new SharedState()
			{
				Compilation = comp,
				KnownNamespaces = knownNamespaces,
				TypeNamespaceLookup = typesByNamespace,
				Project = project,
				Workspace = workspace
			};

			// The new state is built in full and then swapped in one reference exchange. Queries
			// copy _sharedState into a local first, so each query sees one compilation and its
			// matching lookups, never a mix of old and new.
			// A full reload made a new workspace; the one it replaces is released.
			if (Interlocked.Exchange(ref _sharedState, currentState).Workspace is { } previous && previous != workspace)
			{
				previous.Dispose();
			}
			_logger.LogInformation($"Compilation succeeded (KnownNamespaces: {knownNamespaces.Count}, TypeNamespaceLookup: {typesByNamespace.Count})");
		}
		else
		{
			_logger.LogError($"Compilation failed.");
		}
	}

	/// <summary>
	/// Opens the file shared for reading and retries on IOException while another process holds it.
	/// tryCount runs 0 to 3, giving four attempts with waits of 100, 200, 300 and 400 ms after each
	/// failure, then it throws. Other exceptions propagate at once.
	/// </summary>
	private async Task<SourceText> ReadDocumentAsync(string fileName)
	{
		var tryCount = 0;
		do
		{
			try
			{
				using var stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
				return SourceText.From(stream);
			}
			catch (IOException e)
			{
				_logger.LogDebug($"Failed to read [{fileName}]", e);
			}

			await Task.Delay(100 + 100 * tryCount);
		}
		while (tryCount++ < 3);

		throw new InvalidOperationException($"Failed to read [{fileName}]");
	}

	/// <summary>
	/// Initialize returns after the first compile completes. Watching then runs on the thread pool
	/// without being awaited, and its loop catches its own exceptions.
	/// </summary>
	private async Task StartCompilationLoopAsync(string projectPath, string configuration, string targetFramework)
	{
		_logger.LogTrace($"StartCompilationLoopAsync({projectPath}, {configuration}, {targetFramework})");

		await CompileAsync(projectPath, configuration, targetFramework);

		_ = Task.Run(() => WatchChangesAsync(projectPath, configuration, targetFramework));
	}


	/// <summary>
	/// Maps each xmlns URI to the CLR namespaces and assembly names declared for it by
	/// XmlnsDefinition attributes on referenced assemblies. Constructor argument 0 is read as the
	/// xmlns and argument 1 as the namespace. The accepted attribute types are the
	/// System.Windows.Markup one and the first two types named
	/// Microsoft.UI.Xaml.XmlnsDefinitionAttribute. Only external references are scanned.
	/// </summary>
	private static Dictionary<string, (string Namespace, string Assembly)[]> BuildKnownNamespaces(Compilation compilation)
	{
		var xmlnsDefinitionAttribute = compilation.GetTypeByMetadataName("System.Windows.Markup.XmlnsDefinitionAttribute");

		var xmlnsDefinitionsMUXAttribute = compilation.GetTypesByMetadataName("Microsoft.UI.Xaml.XmlnsDefinitionAttribute");

		// ElementAtOrDefault yields null when fewer types exist; null never equals a real
		// attribute class, so a missing type matches nothing.
		var xmlnsDefinitionMUXAttribute = xmlnsDefinitionsMUXAttribute.ElementAtOrDefault(0);
		var xmlnsDefinitionMUXSkiaAttribute = xmlnsDefinitionsMUXAttribute.ElementAtOrDefault(1);

		var registrations = compilation
			.ExternalReferences
			.Select(ext => new {
				ext,
				sym = compilation.GetAssemblyOrModuleSymbol(ext) as IAssemblySymbol
			})
			.Where(a => a.sym is not null)
			.SelectMany(a => a.sym.GetAllAttributes(), (a, attribute) => new { a, attribute })
			.Where(a =>
				SymbolEqualityComparer.Default.Equals(a.attribute.AttributeClass, xmlnsDefinitionAttribute) ||
				SymbolEqualityComparer.Default.Equals(a.attribute.AttributeClass, xmlnsDefinitionMUXAttribute) ||
				SymbolEqualityComparer.Default.Equals(a.attribute.AttributeClass, xmlnsDefinitionMUXSkiaAttribute))
			.Select(a => new
			{
				xmlns = a.attribute.ConstructorArguments.ElementAt(0).Value?.ToString(),
				ns = a.attribute.ConstructorArguments.ElementAt(1).Value?.ToString(),
				assembly = a.a.sym!.Name
			});

		return registrations.GroupBy(registration => registration.xmlns)
			.ToDictionary(v => v.Key, v => v.Select(reg => (reg.ns, reg.assembly)).ToArray());
	}

	/// <summary>
	/// The comparison is exact, so the extension must be lowercase and given without its dot.
	/// </summary>
	private static bool IsProjectFile(string extension)
	{
		return MsbuildExtensions.Contains(extension);
	}

	/// <summary>
	/// Evaluates the project with MSBuild and returns the full paths to watch. These are the
	/// project file, its NuGet assets and dgspec files, every item of a watched type, and every
	/// import ending in a watched suffix.
	/// </summary>
	private HashSet<string> GetProjectFiles(string projectPath, string configuration, string targetFramework)
	{
		// MSBuild is loadable before the evaluation inside this block; the first compile has already
		// registered it, before this method was compiled.
		using (AssemblyResolver.RegisterAssemblyLoader(_logger, Path.GetDirectoryName(Path.GetFullPath(projectPath))!))
		{
			var project = MSBuildHelper.EvaluateProject(projectPath, configuration, targetFramework);

			// Workaround for multi-tfm projects
			var projectTargetFramework = project.GetPropertyValue("TargetFramework");
			if (string.IsNullOrEmpty(projectTargetFramework))
			{
				// For example "net8.0" is taken from "net8.0;net8.0-android"; the first collection
				// is disposed before the second evaluation replaces it.
				if (project.GetPropertyValue("TargetFrameworks").Split([';'], options: StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault() is { } tfm)
				{
					project.ProjectCollection.Dispose();

					project = MSBuildHelper.EvaluateProject(projectPath, configuration, tfm);
				}
			}

			using var projectDispose = project.ProjectCollection;
			
			var projectAssetsFile = FileHelper.NormalizePath(project.GetPropertyValue("ProjectAssetsFile"));
			// For App.csproj in /src/App with BaseIntermediateOutputPath "obj/", this gives
			// /src/App/obj/App.csproj.nuget.dgspec.json.
			var dgspecProjectFile = Path.Combine(
				FileHelper.NormalizePath(project.GetPropertyValue("MSBuildProjectDirectory")),
				FileHelper.NormalizePath(project.GetPropertyValue("BaseIntermediateOutputPath")),
				FileHelper.NormalizePath(project.GetPropertyValue("MSBuildProjectFile") + ".nuget.dgspec.json"));

			// ToHashSet runs before the using blocks end, so all items and imports are read while
			// the collection is still alive.
			return project.Items
				.Where(i => ItemTypesToWatch.Contains(i.ItemType))
				.Select(i => i.GetMetadataValue("FullPath"))
				.Concat(project.Imports.Select(i => i.ImportedProject.FullPath).Where(f => ImportsToWatch.Any(p => f.EndsWith(p))))
				.Prepend(dgspecProjectFile)
				.Prepend(projectAssetsFile)
				.Prepend(projectPath)
				.ToHashSet();
		}
	}

	/// <summary>
	/// Runs forever. Each cycle makes sure watchers exist, waits for one relevant change,
	/// recompiles and reports both steps through _server.ReportEvent.
	/// </summary>
	private async Task WatchChangesAsync(string projectPath, string configuration, string targetFramework)
	{
		// The watcher handlers close over this variable, not one instance, so once
		// InitializeWatchers replaces it they complete the new source. TrySetResult lets only the
		// first event of a cycle through; later calls return false.
		var tcs = new TaskCompletionSource<FileChangedEvent?>();
		var retryCount = 0;

		while (true)
		{
			try
			{
				InitializeWatchers(projectPath, configuration, targetFramework);
				retryCount = 0;

				_logger.LogInformation("Waiting for file changes...");
				_server.ReportEvent("RoslynServerTarget.CompilationLoop.WaitForChanges", null);

				var changedFile = await tcs.Task;

				_logger.LogInformation("File change detected. Recompiling...");
				await CompileAsync(projectPath, configuration, targetFramework, changedFile);

				_server.ReportEvent("RoslynServerTarget.CompilationLoop.CompilationDone", null);
				// A full collection is forced after every compile attempt.
				GC.Collect();
			}
			catch (Exception ex)
			{
				_logger.LogError($"RoslynServerTarget.Watcher.Failed: {ex}");

				// A null _projectWatchers here means setup itself failed. The delay starts at 1 s
				// and doubles per failure up to 60 s (retryCount 6 gives 64, capped to 60). A
				// compile error with watchers in place simply waits for the next change.
				if (_projectWatchers is null)
				{
					var delay = TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, retryCount++)));
					_logger.LogWarning($"RoslynServerTarget.Watcher: retrying project evaluation in {delay.TotalSeconds}s");
					await Task.Delay(delay);
				}
			}
		}

		void InitializeWatchers(string projectPath, string configuration, string targetFramework)
		{
			// A fresh source each cycle keeps the previous, completed result from being awaited
			// again.
			tcs = new TaskCompletionSource<FileChangedEvent?>();
			if (_projectWatchers is { })
			{
				// Watchers are already initialized, nothing to do
				return;
			}

			var allFiles = GetProjectFiles(projectPath, configuration, targetFramework);
			// Directories are deduplicated, so one watcher serves every watched file in a folder;
			// events are filtered against allFiles by full path.
			var directories = allFiles.Select(d => Path.GetDirectoryName(d)!).ToHashSet();

			var disposable = new CompositeDisposable();
			foreach (var directory in directories)
			{
				FileSystemWatcher watcher;
				try
				{
					watcher = new FileSystemWatcher(directory);
				}
				catch
				{
					// A directory that does not exist yet, such as the intermediate folder before a
					// restore: the watchers made so far are dropped and the loop retries later.
					disposable.Dispose();
					throw;
				}

				watcher.Changed += (s, e) =>
				{
					if (allFiles.Contains(e.FullPath))
					{
						// A project-level file drops the watchers before the result is set, so the
						// next cycle re-evaluates the file list.
						ResetWatchersOnProjectFileChange(e);
						tcs.TrySetResult(new FileChangedEvent(e.FullPath, Deleted: false));

						// The extension check is case-sensitive. Writing the project file's
						// timestamp makes the project itself appear changed to tools watching it;
						// the warning covers a failed write.
						if (Path.GetExtension(e.FullPath).Equals(".xaml"))
						{
							try
							{
								File.SetLastWriteTime(projectPath, DateTime.Now);
							}
							catch
							{
								_logger.LogWarning("Failed to trigger reevaluation for XAML file changes. Reload the project using the palette command \"OmniSharp: Restart OmniSharp\".");
							}
						}
					}
				};

				watcher.Created += (s, e) =>
				{
					// Rescan watched files
					allFiles = GetProjectFiles(projectPath, configuration, targetFramework);

					if (allFiles.Contains(e.FullPath))
					{
						ResetWatchersOnProjectFileChange(e);
						tcs.TrySetResult(new FileChangedEvent(e.FullPath, Deleted: false));
					}
				};

				watcher.Deleted += (s, e) =>
				{
					if (allFiles.Contains(e.FullPath))
					{
						ResetWatchersOnProjectFileChange(e);
						// Deleted set to true makes CompileAsync remove a .cs document without
						// re-adding it.
						tcs.TrySetResult(new FileChangedEvent(e.FullPath, Deleted: true));
					}
				};

				// Registering before enabling events means a later constructor failure in this
				// loop disposes this watcher too.
				watcher.DisposeWith(disposable);

				watcher.EnableRaisingEvents = true;
			}

			// Set once every directory is watched, so that a failure above backs off and retries.
			_projectWatchers = disposable;
		}
	}

	/// <summary>
	/// ".csproj" becomes "csproj" before the check. Disposing stops every watcher, and null makes
	/// the next InitializeWatchers rebuild them from a fresh evaluation.
	/// </summary>
	private void ResetWatchersOnProjectFileChange(FileSystemEventArgs e)
	{
		if (IsProjectFile(Path.GetExtension(e.FullPath).TrimStart('.')))
		{
			_projectWatchers?.Dispose();
			_projectWatchers = null;
		}
	}

	/// <summary>
	/// Groups the compilation's types by the display name of their containing namespace. Types in
	/// the global namespace have an empty name and are left out, so namespace lookups never find
	/// them.
	/// </summary>
	private static IReadOnlyDictionary<string, INamedTypeSymbol[]> BuildTypesByNamespaceLookup(Compilation compilation)
	{
		return compilation.GlobalNamespace.GetNamespaceTypes()
			.Select(type => new
			{
				type,
				fullName = type.ContainingNamespace.ToDisplayString()
			})
			.Where(a => !string.IsNullOrEmpty(a.fullName))
			.GroupBy(a => a.fullName, a => a.type)
			.ToDictionary(names => names.Key, names => names.ToArray());
	}

	/// <summary>
	/// Deleted separates removal from creation or edit; CompileAsync uses it to skip re-adding the
	/// document.
	/// </summary>
	private record FileChangedEvent(string FilePath, bool Deleted);

	/// <summary>
	/// CompileAsync always creates a new instance instead of changing one, so a reference held by a
	/// query never changes under it.
	/// </summary>
	private record SharedState(
		Compilation? Compilation = null,
		Dictionary<string, (string Namespace, string Assembly)[]>? KnownNamespaces = null,
		IReadOnlyDictionary<string, INamedTypeSymbol[]>? TypeNamespaceLookup = null,
		Project? Project = null,
		Workspace? Workspace = null)
	{
		/// <summary>
		/// After a true result, callers may use these three members without null checks; Project
		/// and Workspace are not tested.
		/// </summary>
		[MemberNotNullWhen(true, nameof(Compilation), nameof(KnownNamespaces), nameof(TypeNamespaceLookup))]
		internal bool IsValid() =>
			KnownNamespaces is not null && Compilation is not null && TypeNamespaceLookup is not null;
	}


	/// <summary>
	/// Filters by prefix, ignoring case; a null or empty name keeps everything. Only public
	/// instance members remain, sorted by name and mapped with their containing namespace.
	/// </summary>
	internal static IEnumerable<RoslynSymbol> AsRoslynSymbol(string? name, IEnumerable<ISymbol> source)
	{
		var filteredByName = string.IsNullOrEmpty(name)
			? source
			: source.Where(t => t.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
		return filteredByName
			.Where(p => p.DeclaredAccessibility == Accessibility.Public && !p.IsStatic)
			.OrderBy(s => s.Name)
			.Select(t => new RoslynSymbol { Name = t.Name, Namespace = t.ContainingNamespace.ToDisplayString(), SymbolType = t.Kind.ToString() });
	}

	/// <summary>
	/// Requires the whole name to match, ignoring case, which is what lets callers test for exactly
	/// one match. A null or empty name keeps every public instance member.
	/// </summary>
	internal static IEnumerable<ISymbol> AsSymbol(string? name, IEnumerable<ISymbol> source)
	{
		var filteredByName = !string.IsNullOrEmpty(name)
			? source.Where(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
			: source;
		return filteredByName
			.Where(p => p.DeclaredAccessibility == Accessibility.Public && !p.IsStatic)
			.OrderBy(s => s.Name);
	}

	/// <summary>
	/// Applies the same filter as AsSymbol, for the x:Bind lookups.
	/// </summary>
	internal static IEnumerable<ISymbol> AsXBindSymbol(string? name, IEnumerable<ISymbol> source)
	{
		var filteredByName = !string.IsNullOrEmpty(name)
			? source.Where(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
			: source;
		return filteredByName
			.Where(p => p.DeclaredAccessibility == Accessibility.Public && !p.IsStatic)
			.OrderBy(s => s.Name);
	}
}
