// Stand-in for the Unity engine (MonoBehaviour): plain. Messages (Awake and OnEnable, Start, Update, ..., OnDisable
// and OnDestroy) are found by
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

        public MonoBehaviour()
        {
            FrameLoop.Register(this);
        }

        internal void ResetLifecycle()
        {
            m_awoken = false;
            m_started = false;
            m_coroutines = new List<Coroutine>();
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
            if (enabled)
            {
                FrameLoop.SendMessage(this, "OnEnable");
            }
        }

        internal void RunOnDestroy()
        {
            m_coroutines.Clear();
            if (m_awoken)
            {
                if (enabled)
                {
                    FrameLoop.SendMessage(this, "OnDisable");
                }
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

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null)
            {
                return;
            }
            routine.m_done = true;
            m_coroutines.Remove(routine);
        }
    }
}
