// Stand-in for the Unity engine: MonoBehaviour, coroutines and AsyncOperation.
using System.Collections;

namespace UnityEngine
{
    /// <summary>
    /// A scripted component. The engine calls its messages (Awake, Start, Update, LateUpdate,
    /// OnGUI, OnDisable, OnDestroy, OnApplicationQuit) by name, public or not; with no window,
    /// OnApplicationFocus and OnApplicationPause are never sent.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        /// <summary>
        /// Runs routine up to its first yield now, then once per frame after Update: `yield return
        /// null` waits a frame, a yielded AsyncOperation waits until it is done. Null (with an error
        /// logged) when the GameObject is inactive.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            EngineLoop.coroutines.Add(c);
            EngineLoop.Step(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }
    }

    /// <summary>Handle of a running coroutine.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal bool done;
        /// <summary>What the routine last yielded, and the frame it did so.</summary>
        internal object waitingFor;
        internal int yieldFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    /// <summary>A background operation a coroutine can wait for.</summary>
    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }
}
