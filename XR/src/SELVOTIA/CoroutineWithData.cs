/*
 * Runs an enumerator as a Unity coroutine on the given MonoBehaviour and keeps whatever it last
 * yielded in result.
 */
using System.Collections;
using UnityEngine;

namespace SELVOTIA
{
    class CoroutineWithData
    {
        public Coroutine coroutine { get; private set; }
        public object result;
        IEnumerator target;
        public CoroutineWithData(MonoBehaviour owner, IEnumerator target)
        {
            this.target = target;
            this.coroutine = owner.StartCoroutine(Run());
        }
        IEnumerator Run()
        {
            while (target.MoveNext())
            {
                // After the coroutine ends, result holds the final yielded value.
                result = target.Current;
                yield return result;
            }
        }
    }
}
