// Stand-in for the Unity engine (Coroutine and yield instructions): plain. Stepped by FrameLoop.Step.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSecondsRealtime(float time)
        {
            m_Seconds = time;
        }
    }

    /// <summary>A running routine: a stack of IEnumerators, stepped once per frame by FrameLoop.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal float m_waitUntil = -1f;
        internal double m_waitUntilRealtime = -1.0;
        internal Coroutine m_waitFor;
        internal int m_lastFrame = -1;

        /// <summary>
        /// owner is not stored here. In Unity, a routine stops when its owner's GameObject is
        /// deactivated or destroyed.
        /// </summary>
        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_stack.Push(routine);
        }

        internal bool IsReady()
        {
            if (m_done)
            {
                return false;
            }
            if (m_waitFor != null)
            {
                if (!m_waitFor.m_done)
                {
                    return false;
                }
                m_waitFor = null;
            }
            if (m_waitUntil >= 0f)
            {
                if (Time.time < m_waitUntil)
                {
                    return false;
                }
                m_waitUntil = -1f;
            }
            if (m_waitUntilRealtime >= 0.0)
            {
                if (Time.realtimeSinceStartupAsDouble < m_waitUntilRealtime)
                {
                    return false;
                }
                m_waitUntilRealtime = -1.0;
            }
            return true;
        }

        /// <summary>Runs the routine up to its next yield.</summary>
        internal void Advance()
        {
            m_lastFrame = Time.frameCount;
            while (m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    m_done = true;
                    return;
                }
                if (!more)
                {
                    m_stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current == null)
                {
                    return;
                }
                if (current is WaitForSeconds wfs)
                {
                    m_waitUntil = Time.time + wfs.m_Seconds;
                    return;
                }
                if (current is Coroutine other)
                {
                    if (!other.m_done)
                    {
                        m_waitFor = other;
                        return;
                    }
                    continue;
                }
                if (current is WaitForSecondsRealtime realtime)
                {
                    m_waitUntilRealtime = Time.realtimeSinceStartupAsDouble + realtime.m_Seconds;
                    return;
                }
                if (current is IEnumerator nested)
                {
                    m_stack.Push(nested);
                    continue;
                }
                // any other value waits one frame
                return;
            }
            m_done = true;
        }
    }
}
