using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;

namespace Uno.LSP.Roslyn.Extensions;

internal static class SymbolExtensions
{
	/// <summary>
	/// The members of the type and of its base types, nearest first.
	/// </summary>
	private static IEnumerable<ISymbol> GetAllMembers(this ITypeSymbol symbol)
	{
		for (ITypeSymbol? type = symbol; type is not null; type = type.BaseType)
		{
			foreach (var member in type.GetMembers())
			{
				yield return member;
			}
		}
	}

	public static IEnumerable<IPropertySymbol> GetAllProperties(this ITypeSymbol symbol)
		=> symbol.GetAllMembers().OfType<IPropertySymbol>();

	public static IEnumerable<IEventSymbol> GetAllEvents(this ITypeSymbol symbol)
		=> symbol.GetAllMembers().OfType<IEventSymbol>();

	public static IEnumerable<IMethodSymbol> GetAllMethods(this ITypeSymbol symbol)
		=> symbol.GetAllMembers().OfType<IMethodSymbol>();

	public static IEnumerable<IPropertySymbol> GetProperties(this ITypeSymbol symbol)
		=> symbol.GetMembers().OfType<IPropertySymbol>();

	public static IEnumerable<IFieldSymbol> GetFields(this ITypeSymbol symbol)
		=> symbol.GetMembers().OfType<IFieldSymbol>();

	public static IEnumerable<IMethodSymbol> GetMethods(this ITypeSymbol symbol)
		=> symbol.GetMembers().OfType<IMethodSymbol>();

	public static IEnumerable<AttributeData> GetAllAttributes(this IAssemblySymbol symbol)
		=> symbol.GetAttributes().Concat(symbol.Modules.SelectMany(m => m.GetAttributes()));

	/// <summary>
	/// The name as metadata spells it: "System.Collections.Generic.List`1", nested types after '+'.
	/// </summary>
	public static string GetFullMetadataName(this ITypeSymbol symbol)
	{
		if (symbol is IArrayTypeSymbol array)
		{
			return array.ElementType.GetFullMetadataName() + "[]";
		}

		if (symbol.ContainingType is { } containingType)
		{
			return containingType.GetFullMetadataName() + "+" + symbol.MetadataName;
		}

		return symbol.ContainingNamespace is { IsGlobalNamespace: false } ns
			? ns.ToDisplayString() + "." + symbol.MetadataName
			: symbol.MetadataName;
	}

	/// <summary>
	/// True for the same type, one of its base types or one of its interfaces.
	/// </summary>
	public static bool DerivesFromType(this ITypeSymbol symbol, ITypeSymbol other)
	{
		for (ITypeSymbol? type = symbol; type is not null; type = type.BaseType)
		{
			if (SymbolEqualityComparer.Default.Equals(type, other))
			{
				return true;
			}
		}

		return symbol.AllInterfaces.Contains(other, SymbolEqualityComparer.Default);
	}

	public static bool IsConstructorOrDestructor(this IMethodSymbol symbol)
		=> symbol.MethodKind is MethodKind.Constructor or MethodKind.StaticConstructor or MethodKind.Destructor;

	/// <summary>
	/// The types of the namespace and of every namespace inside it.
	/// </summary>
	public static IEnumerable<INamedTypeSymbol> GetNamespaceTypes(this INamespaceSymbol symbol)
		=> symbol.GetTypeMembers().Concat(symbol.GetNamespaceMembers().SelectMany(n => n.GetNamespaceTypes()));
}
