// Stand-in for the Unity API (UnityEngine): Time, coroutines and the things they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        static float s_time, s_unscaledTime, s_deltaTime, s_unscaledDeltaTime;
        static int s_frameCount;

        public static float time => s_time;
        public static float deltaTime => s_deltaTime;
        public static float unscaledTime => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        /// <summary>
        /// This only moves when a frame is advanced, and it always equals unscaledTime here;
        /// Unity's realtimeSinceStartup reads the real clock, so it also changes within a frame.
        /// </summary>
        public static float realtimeSinceStartup => s_unscaledTime;
        public static int frameCount => s_frameCount;
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            if (dt < 0f) dt = 0f;
            s_frameCount++;
            s_unscaledDeltaTime = dt;
            s_unscaledTime += dt;
            // Nothing caps the scaled delta here; Unity limits Time.deltaTime to
            // Time.maximumDeltaTime.
            s_deltaTime = dt * timeScale;
            s_time += s_deltaTime;
        }

        internal static void Reset()
        {
            s_time = s_unscaledTime = s_deltaTime = s_unscaledDeltaTime = 0f;
            s_frameCount = 0;
            timeScale = 1f;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public class WaitForSecondsRealtime : IEnumerator
    {
        readonly float m_seconds;
        float m_until = -1f;
        public WaitForSecondsRealtime(float time) { m_seconds = time; }
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext()
        {
            if (m_until < 0f) m_until = Time.realtimeSinceStartup + m_seconds;
            if (Time.realtimeSinceStartup < m_until) return true;
            m_until = -1f;
            return false;
        }
        void IEnumerator.Reset() { m_until = -1f; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        object m_wait;
        float m_waitUntil;
        List<Coroutine> m_waiters;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal bool Ready()
        {
            switch (m_wait)
            {
                case WaitForSeconds _: return Time.time >= m_waitUntil;
                case Coroutine other: return other.m_done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        internal void Step()
        {
            while (!m_done)
            {
                if (m_stack.Count == 0) { Finish(); return; }
                var top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish();
                    return;
                }
                if (m_done) return;
                if (!more) { m_stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { m_stack.Push(nested); continue; }
                m_wait = y;
                if (y is WaitForSeconds w) m_waitUntil = Time.time + w.m_seconds;
                else if (y is Coroutine other && !other.m_done) (other.m_waiters ??= new List<Coroutine>()).Add(this);
                return;
            }
        }

        void Finish()
        {
            if (m_done) return;
            m_done = true;
            m_stack.Clear();
            m_owner.m_coroutines.Remove(this);
            if (m_waiters == null) return;
            var waiters = m_waiters;
            m_waiters = null;
            foreach (var w in waiters)
                if (!w.m_done && ReferenceEquals(w.m_wait, this)) w.Step();
        }

        internal void Stop()
        {
            if (m_done) return;
            m_done = true;
            m_stack.Clear();
            m_owner.m_coroutines.Remove(this);
            m_waiters = null;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool m_done;
        internal float m_progress;
        public bool isDone => m_done;
        public float progress => m_progress;
        public bool allowSceneActivation { get; set; } = true;
    }
}
