namespace System.Threading.Tasks;

/// <summary> タスク管理人 </summary>
public class TaskWaiter : IDisposable
{
    Dictionary<Type, ITaskCompletionSource> items1 = [];
    Dictionary<int, ITaskCompletionSource> items2 = [];

    /// <summary> 存在チェック </summary>
    public bool Contains<T>()
    {
        lock (items1)
            return items1.ContainsKey( typeof( T ) );
    }

    /// <summary> 結果を待つ </summary>
    public async Task<T?> WaitResult<T>( int timeout = -1, bool exception = true )
    {
        _TaskCompletionSource<T> item;
        lock (items1)
        {
            if (items1.ContainsKey( typeof(T) ))
                return default;
            items1[typeof(T)] = item = new _TaskCompletionSource<T>();
        }
        try { return await item.WaitResult( timeout, exception ); }
        finally
        {
            lock (items1)
                items1.Remove( typeof(T) );
        }
    }
    /// <summary> アイテムを取り出し＆削除 </summary>
    ITaskCompletionSource? GetItem( Type t )
    {
        ITaskCompletionSource? item;
        lock (items1)
            items1.Remove( t, out item );
        return item;
    }
    /// <summary> 結果を設定 </summary>
    public bool TrySetResult( object? result )
    {
        if (result == null)
            return false;
        try { return GetItem( result.GetType() )?.TrySetResult( result ) == true; }
        catch { }
        return false;
    }
    /// <summary> 結果を設定 </summary>
    public void SetResult<T>( T? result )
    {
        try { GetItem( typeof(T) )?.SetResult( result ); }
        catch { }
    }

    /// <summary> 存在チェック </summary>
    public bool Contains( int? id )
    {
        if (id == null)
            return false;
        lock (items2)
            return items2.ContainsKey( id.Value );
    }
    /// <summary> 結果を待つ </summary>
    public async Task<T?> WaitResult<T>( int id, int timeout = -1, bool exception = true )
    {
        _TaskCompletionSource<T> item;
        lock (items2)
        {
            if (items2.TryGetValue( id, out var t ))
                return default;
            items2[id] = item = new _TaskCompletionSource<T>( id );
        }
        try { return await item.WaitResult( timeout, exception ); }
        finally
        {
            lock (items2)
                items2.Remove( id );
        }
    }
    /// <summary> アイテムを取り出し＆削除 </summary>
    ITaskCompletionSource? GetItem( int id )
    {
        ITaskCompletionSource? item;
        lock (items2)
            items2.Remove( id, out item );
        return item;
    }
    /// <summary> 結果を設定 </summary>
    public bool TrySetResult( int id, object? result )
    {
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
            SetResult( result );
            return;
        }
        try { GetItem( id )?.SetResult( result ); }
        catch { }
    }
    /// <summary> 終了時に </summary>
    void IDisposable.Dispose()
    {
        lock (items1)
        {
            foreach (var v in items1)
            {
                try { v.Value.SetCanceled(); }
                catch { }
            }
            items1.Clear();
        }
        lock (items2)
        {
            foreach (var v in items2)
            {
                try { v.Value.SetCanceled(); }
                catch { }
            }
            items2.Clear();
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
    class _TaskCompletionSource<TResult> : TaskCompletionSource<TResult>, ITaskCompletionSource, Item
    {
        int _id;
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
