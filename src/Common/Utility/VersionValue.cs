/*
 * Tracks changes with a counter that Change bumps atomically, so readers can ask whether anything
 * changed since they last looked. Compare returns true and stores the current version in the
 * caller's field when the two differ, and IsChange does this with the instance's own copy.
 */
using System;
using System.Threading;

namespace Leader.Services
{
    public class VersionValue
    {
        int _version = 0, _oldVersion;
        public void Change()
        {
            Interlocked.Increment(ref _version);
        }
        public bool IsChange()
        {
            return Compare(ref _oldVersion);
        }
        public bool Compare(ref int compareVersion)
        {
            // CompareExchange with equal values serves as an atomic read.
            var v = Interlocked.CompareExchange(ref _version, 0, 0);
            var c = Interlocked.CompareExchange(ref compareVersion, 0, 0);
            if (v == c) return false;

            Interlocked.Exchange(ref compareVersion, v);
            return true;
        }
    }
    public class VersionValue<T> : VersionValue
    {
        public VersionValue(T obj)
        {
            Data = obj;
        }
        public VersionValue()
        {
            Data = Activator.CreateInstance<T>();
        }
        public T Data { get; set; }
    }
}
