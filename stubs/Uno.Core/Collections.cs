// Stand-in for the maker's Uno.Core package (Uno.Collections), which no registry here serves: values
// attached to an owner object, one per key, made once and kept as long as the owner lives.
using System.Runtime.CompilerServices;

namespace Uno.Collections;

public class WeakAttachedDictionary<TOwner, TKey>
	where TOwner : class
	where TKey : notnull
{
	private readonly ConditionalWeakTable<TOwner, Dictionary<TKey, object?>> _values = new();

	public TValue GetValue<TValue>(TOwner owner, TKey key, Func<TValue> factory)
	{
		var values = _values.GetValue(owner, _ => new Dictionary<TKey, object?>());
		lock (values)
		{
			if (!values.TryGetValue(key, out var value))
			{
				values[key] = value = factory();
			}

			return (TValue)value!;
		}
	}
}
