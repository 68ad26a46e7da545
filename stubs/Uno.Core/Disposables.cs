// Stand-in for the maker's Uno.Core package (Uno.Disposables), which no registry here serves: a
// disposable that disposes the ones added to it.
namespace Uno.Disposables;

public sealed class CompositeDisposable : IDisposable
{
	private readonly List<IDisposable> _items = new();
	private bool _disposed;

	public void Add(IDisposable item)
	{
		lock (_items)
		{
			if (!_disposed)
			{
				_items.Add(item);
				return;
			}
		}

		// Added after the composite was disposed: disposed at once.
		item.Dispose();
	}

	public void Dispose()
	{
		IDisposable[] items;
		lock (_items)
		{
			_disposed = true;
			items = _items.ToArray();
			_items.Clear();
		}

		foreach (var item in items)
		{
			item.Dispose();
		}
	}
}

public static class DisposableExtensions
{
	public static T DisposeWith<T>(this T disposable, CompositeDisposable composite)
		where T : IDisposable
	{
		composite.Add(disposable);
		return disposable;
	}
}
