// Stand-in for the WinRT AsTask adapters (Windows only; see README). The stand-in's operations are
// already tasks, so only the token is honoured.
namespace System;

public static class WindowsRuntimeSystemExtensions
{
    public static Task AsTask(this Task source, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return source;
    }

    public static Task<TResult> AsTask<TResult>(this Task<TResult> source, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return source;
    }
}
