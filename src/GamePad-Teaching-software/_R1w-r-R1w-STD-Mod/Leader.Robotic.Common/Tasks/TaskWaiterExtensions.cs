/*
 * Extensions that await a TaskCompletionSource with an optional timeout in milliseconds, then
 * either return default or rethrow on failure, depending on the exception flag.
 */
namespace System.Threading.Tasks;

/// <summary> システムだよ～ </summary>
public static class TaskExtensions
{

    /// <summary> wait </summary>
    public static Task<T?> WaitResult<T>( this TaskFactory taskFactory, int timeout = -1, bool exception = true )
        => WaitResult<T>( taskFactory, null, timeout, exception );
    /// <summary> wait </summary>
    public static async Task<T?> WaitResult<T>( this TaskFactory taskFactory, Action<TaskCompletionSource<T>>? cb, int timeout = -1, bool exception = true )
    {
        var item = new TaskCompletionSource<T>();
        // The callback receives the source before the wait starts; anything it throws is ignored.
        try { cb?.Invoke( item ); }
        catch { }
        return await WaitResult( item, timeout, exception );
    }
    /// <summary> wait </summary>
    public static async Task<T?> WaitResult<T>( this TaskCompletionSource<T> item, int timeout = -1, bool exception = true )
    {
        try
        {
            // A timeout of zero or less waits without limit; otherwise, with 500 for example,
            // WaitAsync throws TimeoutException if the task is still pending after 500 ms.
            if (timeout <= 0)
                return await item.Task;
            await item.Task.WaitAsync( TimeSpan.FromMilliseconds( timeout ) );
            if (item.Task.IsCompleted)
                return item.Task.Result;
        }
        catch
        {
            if (exception)
                throw;
        }
        return default;
    }
}
