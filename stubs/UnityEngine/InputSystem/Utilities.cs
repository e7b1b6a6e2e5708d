// Stand-in for the Unity Input System: ReadOnlyArray<TValue> and Observable.Call.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IEnumerable<TValue>
    {
        readonly TValue[] array;

        public ReadOnlyArray(TValue[] array) { this.array = array; }

        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new ReadOnlyArray<TValue>(array);
    }

    public static class Observable
    {
        public static IDisposable Call<TValue>(this IObservable<TValue> source, Action<TValue> action) =>
            source.Subscribe(new CallObserver<TValue>(action));

        sealed class CallObserver<TValue> : IObserver<TValue>
        {
            readonly Action<TValue> action;
            public CallObserver(Action<TValue> action) { this.action = action; }
            public void OnNext(TValue value) => action(value);
            public void OnCompleted() { }
            public void OnError(Exception error) { }
        }
    }
}
