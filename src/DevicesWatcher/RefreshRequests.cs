namespace DevicesWatcher;

// Reads textual commands from the standard input (stdin) on a background thread.
internal sealed class RefreshRequests
{
    private readonly SemaphoreSlim signal = new(0);
    private readonly TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set to 1 while a request is waiting, so several "refresh" lines that arrive before a wait
    /// return only one signal.
    /// </summary>
    private int pending;

    public static RefreshRequests Start(TextReader input)
    {
        var requests = new RefreshRequests();
        new Thread(() => requests.Read(input)) { IsBackground = true, Name = "stdin" }.Start();
        return requests;
    }

    /// <summary>
    /// Only lines that equal "refresh" after trimming count; any other input is ignored until end
    /// of input.
    /// </summary>
    internal void Read(TextReader input)
    {
        try
        {
            while (input.ReadLine() is { } line)
            {
                if (line.Trim() == "refresh")
                {
                    Add();
                }
			}
		}
		catch (IOException)
		{
			// Standard input closed or unreadable
		}

		Close();
	}

    internal void Add()
    {
        if (Interlocked.Exchange(ref pending, 1) == 0)
        {
            signal.Release();
        }
    }

    internal void Close() => closed.TrySetResult();

    // Waits until a refresh is requested, false when the reader closed (end of input).
    public async Task<bool> WaitAsync(CancellationToken token)
    {
        // The request is checked against the closed task first, so end of input ends waiting even
        // without a signal.
        var request = signal.WaitAsync(token);
        if (await Task.WhenAny(request, closed.Task) != request)
        {
            return false;
        }

        await request;
        // Cleared after the wait, so a request that arrives during the following save triggers
        // another one.
        Interlocked.Exchange(ref pending, 0);
        return true;
	}
}
