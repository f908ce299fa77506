/*
 * Stand-in for Unity.Collections and Unity.Jobs: a NativeArray over a managed array, and jobs that
 * run at once on the calling thread when they are scheduled.
 */
using System;

namespace Unity.Collections
{
    public enum Allocator { Temp, TempJob, Persistent }

    [AttributeUsage(AttributeTargets.Field)]
    public class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class WriteOnlyAttribute : Attribute { }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] _array;

        public NativeArray(T[] array, Allocator allocator) => _array = (T[])array.Clone();
        public NativeArray(int length, Allocator allocator) => _array = new T[length];

        public T this[int index]
        {
            get => _array[index];
            set => _array[index] = value;
        }

        public int Length => _array.Length;

        public void Dispose() => _array = null;
    }
}

namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public struct JobHandle
    {
        public void Complete() { }
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData) where T : struct, IJob
        {
            jobData.Execute();
            return default;
        }
    }
}
