// Stand-in for the maker's Uno.Core package (Uno.Threading), which no registry here serves: an
// asynchronous lock with one holder at a time.
namespace Uno.Threading;

public sealed class AsyncLock
{
	private readonly SemaphoreSlim _semaphore = new(1, 1);

	public async Task<IDisposable> LockAsync(CancellationToken ct)
	{
		await _semaphore.WaitAsync(ct);
		return new Releaser(_semaphore);
	}

	private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
	{
		private int _released;

		public void Dispose()
		{
			if (Interlocked.Exchange(ref _released, 1) == 0)
			{
				semaphore.Release();
			}
		}
	}
}
