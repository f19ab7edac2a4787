/*
 * Thread-safe building blocks: an atomically swappable reference, a locked list that can also act
 * as a one-at-a-time work queue, and an async mutex. SyncList<T> guards its state with a lock on
 * its inner list, and changes clear the snapshot so Cache rebuilds it on the next read. Its
 * queueing Add starts at most one background worker, which takes items from the front until the
 * list is empty.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Leader.Services
{
    /// <summary> 参照のスレッドセーフな入れ替え </summary>
    public class Interlocked<T> where T : class
    {
        T _value;
        public T Value
        {
            // Volatile access makes a value written on one thread visible to readers on others
            // without a lock.
            get => Volatile.Read(ref _value);
            set => Volatile.Write(ref _value, value);
        }
        /// <summary> 入れ替えて古い値を返す </summary>
        public T Exchange(T value) => System.Threading.Interlocked.Exchange(ref _value, value);
    }

    /// <summary> スレッドセーフなリスト </summary>
    public class SyncList<T>
    {
        readonly List<T> _list = new List<T>();
        readonly bool _useCache;
        T[] _cache;
        bool _processing;

        /// <param name="useCache">Cache のスナップショットを変更まで使い回す</param>
        public SyncList(bool useCache)
        {
            _useCache = useCache;
        }

        public T Add(T item)
        {
            lock (_list)
            {
                _list.Add(item);
                _cache = null;
            }
            return item;
        }
        public void Remove(T item)
        {
            lock (_list)
            {
                if (_list.Remove(item))
                    _cache = null;
            }
        }
        public int Length
        {
            get { lock (_list) return _list.Count; }
        }
        /// <summary> スナップショット </summary>
        public T[] Cache
        {
            get
            {
                lock (_list)
                {
                    // Without caching every read copies the list; with caching the same array is
                    // shared by all readers until a change, so callers must not modify it.
                    if (_cache == null || !_useCache)
                        _cache = _list.ToArray();
                    return _cache;
                }
            }
        }
        public bool TryGetFirst(out T item, bool remove)
        {
            lock (_list)
            {
                if (_list.Count > 0)
                {
                    item = _list[0];
                    if (remove)
                    {
                        _list.RemoveAt(0);
                        _cache = null;
                    }
                    return true;
                }
            }
            item = default;
            return false;
        }
        /// <summary> キューに入れ、proc で順に1件ずつ処理する </summary>
        public T Add(T item, Func<T, Task> proc)
        {
            lock (_list)
            {
                Add(item);
                // Checking and setting _processing under the lock the worker holds while clearing
                // it means an item added just as the worker finds the list empty either starts a
                // new worker or is taken by the running one.
                if (_processing)
                    return item;
                _processing = true;
            }
            Task.Run(async () =>
            {
                while (true)
                {
                    T next;
                    lock (_list)
                    {
                        if (!TryGetFirst(out next, true))
                        {
                            _processing = false;
                            return;
                        }
                    }
                    // Errors from proc are discarded, so one failing item does not stop the rest
                    // of the queue.
                    try { await proc(next); }
                    catch { }
                }
            });
            return item;
        }
    }

    /// <summary> 排他使用 </summary>
    public class BusyState
    {
        readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        /// <summary> 排他使用を待ち、Dispose で終える </summary>
        public async Task<IDisposable> EnterAsync()
        {
            await _semaphore.WaitAsync();
            return new Exit(_semaphore);
        }
        class Exit : IDisposable
        {
            SemaphoreSlim _semaphore;
            public Exit(SemaphoreSlim semaphore)
            {
                _semaphore = semaphore;
            }
            /// <summary>
            /// Swapping the field to null means the semaphore is released at most once, even if
            /// Dispose is called twice.
            /// </summary>
            public void Dispose() => Interlocked.Exchange(ref _semaphore, null)?.Release();
        }
    }
}
