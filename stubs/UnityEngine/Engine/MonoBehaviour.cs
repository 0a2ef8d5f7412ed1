// Stand-in for the Unity engine (MonoBehaviour): plain. Messages (Awake, Start, Update, ...) are found by
// reflection at any access level and run by GameObject.AddComponent and FrameLoop.Step.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
        internal List<Coroutine> m_coroutines = new List<Coroutine>();
        internal List<FrameLoop.PendingInvoke> m_invokes = new List<FrameLoop.PendingInvoke>();

        public bool useGUILayout = true;

        public MonoBehaviour()
        {
            FrameLoop.Register(this);
        }

        internal void ResetLifecycle()
        {
            m_awoken = false;
            m_started = false;
            m_coroutines = new List<Coroutine>();
            m_invokes = new List<FrameLoop.PendingInvoke>();
            FrameLoop.Register(this);
        }

        internal void RunAwake()
        {
            if (m_awoken)
            {
                return;
            }
            m_awoken = true;
            FrameLoop.SendMessage(this, "Awake");
        }

        internal void RunOnDestroy()
        {
            m_coroutines.Clear();
            m_invokes.Clear();
            if (m_awoken)
            {
                FrameLoop.SendMessage(this, "OnDestroy");
            }
        }

        // ---- Coroutines ----

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            // Unity runs a new coroutine at once up to its first yield.
            co.Advance();
            if (co.m_done)
            {
                m_coroutines.Remove(co);
            }
            return co;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            var method = FrameLoop.FindMessage(GetType(), methodName);
            if (method == null)
            {
                return null;
            }
            return StartCoroutine((IEnumerator)method.Invoke(this, null));
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null)
            {
                return;
            }
            routine.m_done = true;
            m_coroutines.Remove(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in m_coroutines.ToArray())
            {
                if (co.m_root == routine)
                {
                    StopCoroutine(co);
                }
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_coroutines)
            {
                co.m_done = true;
            }
            m_coroutines.Clear();
        }

        // ---- Invoke ----

        public void Invoke(string methodName, float time)
        {
            m_invokes.Add(new FrameLoop.PendingInvoke(methodName, Time.time + time, -1f));
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            m_invokes.Add(new FrameLoop.PendingInvoke(methodName, Time.time + time, repeatRate));
        }

        public void CancelInvoke()
        {
            m_invokes.Clear();
        }

        public void CancelInvoke(string methodName)
        {
            m_invokes.RemoveAll(p => p.MethodName == methodName);
        }

        public bool IsInvoking(string methodName)
        {
            return m_invokes.Exists(p => p.MethodName == methodName);
        }

        public bool IsInvoking()
        {
            return m_invokes.Count > 0;
        }

        public static void print(object message)
        {
            Debug.Log(message);
        }
    }
}
