/*
 * Lets one piece of code await a result that another piece supplies later, matched either by the
 * result's type or by a positive integer id. WaitResult registers a completion source in the
 * matching dictionary, awaits it with an optional timeout, and removes the entry afterwards.
 * TrySetResult and SetResult take the entry out and complete it. Each key holds at most one waiter
 * at a time. Disposing cancels every pending waiter and empties both dictionaries.
 */
namespace System.Threading.Tasks;

/// <summary> タスク管理人 </summary>
public class TaskWaiter : IDisposable
{
    /// <summary>
    /// Waiters keyed by the expected result type; each dictionary is locked on itself for every
    /// access.
    /// </summary>
    Dictionary<Type, ITaskCompletionSource> itemsByType = [];
    Dictionary<int, ITaskCompletionSource> itemsById = [];

    /// <summary> 存在チェック </summary>
    public bool Contains<T>()
    {
        lock (itemsByType)
            return itemsByType.ContainsKey( typeof( T ) );
    }

    /// <summary> 結果を待つ </summary>
    public async Task<T?> WaitResult<T>( int timeout = -1, bool exception = true )
    {
        _TaskCompletionSource<T> item;
        lock (itemsByType)
        {
            // A second wait for a type that is already being awaited does not queue; it returns
            // default at once without waiting.
            if (itemsByType.ContainsKey( typeof(T) ))
                return default;
            itemsByType[typeof(T)] = item = new _TaskCompletionSource<T>();
        }
        // The removal in finally runs on success, timeout, exception or cancellation, so the type
        // can be awaited again afterwards.
        try { return await item.WaitResult( timeout, exception ); }
        finally
        {
            lock (itemsByType)
                itemsByType.Remove( typeof(T) );
        }
    }
    /// <summary> アイテムを取り出し＆削除 </summary>
    ITaskCompletionSource? GetItem( Type t )
    {
        ITaskCompletionSource? item;
        lock (itemsByType)
            itemsByType.Remove( t, out item );
        return item;
    }
    /// <summary> 結果を設定 </summary>
    public bool TrySetResult( object? result )
    {
        if (result == null)
            return false;
        // Looks up the exact runtime type of result, so a value of a derived type does not reach a
        // waiter registered for its base type; any exception is reported as false.
        try { return GetItem( result.GetType() )?.TrySetResult( result ) == true; }
        catch { }
        return false;
    }
    /// <summary> 結果を設定 </summary>
    public void SetResult<T>( T? result )
    {
        // Unlike TrySetResult, the key is the compile-time type T rather than the runtime type;
        // exceptions are swallowed.
        try { GetItem( typeof(T) )?.SetResult( result ); }
        catch { }
    }

    /// <summary> 存在チェック </summary>
    public bool Contains( int? id )
    {
        if (id == null)
            return false;
        lock (itemsById)
            return itemsById.ContainsKey( id.Value );
    }
    /// <summary> 結果を待つ </summary>
    public async Task<T?> WaitResult<T>( int id, int timeout = -1, bool exception = true )
    {
        _TaskCompletionSource<T> item;
        lock (itemsById)
        {
            if (itemsById.ContainsKey( id ))
                return default;
            // The id is stored in the source so it can be read back through Item.Id.
            itemsById[id] = item = new _TaskCompletionSource<T>( id );
        }
        try { return await item.WaitResult( timeout, exception ); }
        finally
        {
            lock (itemsById)
                itemsById.Remove( id );
        }
    }
    /// <summary> アイテムを取り出し＆削除 </summary>
    ITaskCompletionSource? GetItem( int id )
    {
        ITaskCompletionSource? item;
        lock (itemsById)
            itemsById.Remove( id, out item );
        return item;
    }
    /// <summary> 結果を設定 </summary>
    public bool TrySetResult( int id, object? result )
    {
        // Ids of zero or below are treated as no id, and the result is matched by its type
        // instead.
        if (id <= 0)
            return TrySetResult( result );
        if (result == null)
            return false;
        try { return GetItem( id )?.TrySetResult( result ) == true; }
        catch { }
        return false;
    }
    /// <summary> 結果を設定 </summary>
    public void SetResult<T>( int id, T? result )
    {
        if (id <= 0)
        {
            // Same fallback: ids of zero or below are matched by T instead.
            SetResult( result );
            return;
        }
        try { GetItem( id )?.SetResult( result ); }
        catch { }
    }
    /// <summary> 終了時に </summary>
    void IDisposable.Dispose()
    {
        lock (itemsByType)
        {
            foreach (var v in itemsByType)
            {
                // Cancelling makes each awaiting WaitResult throw TaskCanceledException, or return
                // default when it was called with exception set to false.
                try { v.Value.SetCanceled(); }
                catch { }
            }
            itemsByType.Clear();
        }
        lock (itemsById)
        {
            foreach (var v in itemsById)
            {
                try { v.Value.SetCanceled(); }
                catch { }
            }
            itemsById.Clear();
        }
    }
    #region item
    interface ITaskCompletionSource : Item
    {
        void SetResult( object? result );
        bool TrySetResult( object? result );

        void SetException( Exception exception );
        void SetException( IEnumerable<Exception> exceptions );
        bool TrySetException( Exception exception );
        bool TrySetException( IEnumerable<Exception> exceptions );

        void SetCanceled();
        void SetCanceled( CancellationToken cancellationToken );
        bool TrySetCanceled();
        bool TrySetCanceled( CancellationToken cancellationToken );
    }
    /// <summary>
    /// Bridges the object-typed interface to the strongly typed TaskCompletionSource so both
    /// dictionaries can hold sources of any result type; a result that is not a TResult is ignored
    /// by SetResult and rejected by TrySetResult.
    /// </summary>
    class _TaskCompletionSource<TResult> : TaskCompletionSource<TResult>, ITaskCompletionSource, Item
    {
        int _id;
        /// <summary>
        /// An id of -1 marks a source that was registered by type.
        /// </summary>
        public _TaskCompletionSource( int id = -1 )
        {
            _id = id;
        }
        int Item.Id => _id;
        void ITaskCompletionSource.SetResult( object? result )
        {
            if (result is TResult v)
                SetResult( v );
        }
        bool ITaskCompletionSource.TrySetResult( object? result )
        {
            if (result is TResult v)
                return TrySetResult( v );
            return false;
        }

        void ITaskCompletionSource.SetException( Exception exception )
            => SetException( exception );
        void ITaskCompletionSource.SetException( IEnumerable<Exception> exceptions )
            => SetException( exceptions );
        bool ITaskCompletionSource.TrySetException( Exception exception )
            => TrySetException( exception );
        bool ITaskCompletionSource.TrySetException( IEnumerable<Exception> exceptions )
            => TrySetException( exceptions );

        void ITaskCompletionSource.SetCanceled()
            => SetCanceled();
        void ITaskCompletionSource.SetCanceled( CancellationToken cancellationToken )
            => SetCanceled( cancellationToken );
        bool ITaskCompletionSource.TrySetCanceled()
            => TrySetCanceled( default );
        bool ITaskCompletionSource.TrySetCanceled( CancellationToken cancellationToken )
            => TrySetCanceled( cancellationToken );
    }
    /// <summary> 抽象化しておく </summary>
    public interface Item
    {
        public int Id { get; }
    }
    #endregion
}
