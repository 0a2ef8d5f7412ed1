// Stand-in for the Unity engine: the frame step. NOT a Unity API: this is the host's part. The host calls
// FrameLoop.Step(deltaTime) once per frame; it does, in the engine's order:
//   Time advances (time, deltaTime, unscaledTime, realtimeSinceStartup, frameCount);
//   Start, once, for each live enabled MonoBehaviour of an active GameObject that has not started yet;
//   FixedUpdate (as many fixed steps of Time.fixedDeltaTime as fit);
//   Update; coroutines (null, WaitForSeconds, WaitForSecondsRealtime, nested IEnumerator/Coroutine);
//   LateUpdate; delayed Destroy calls that are due.
// Messages are found by reflection at any access level, as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class FrameLoop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> s_delayedDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(MonoBehaviour behaviour)
        {
            s_behaviours.Add(behaviour);
        }

        internal static void ScheduleDestroy(Object obj, float due)
        {
            s_delayedDestroys.Add(new KeyValuePair<Object, float>(obj, due));
        }

        internal static MethodInfo FindMessage(Type type, string name)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, name), out MethodInfo cached))
                {
                    return cached;
                }
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null)
                    {
                        break;
                    }
                }
                s_messages[(type, name)] = found;
                return found;
            }
        }

        /// <summary>Calls a message method by name if the behaviour has one; an exception is logged, as the engine does.</summary>
        internal static void SendMessage(MonoBehaviour behaviour, string name)
        {
            MethodInfo method = FindMessage(behaviour.GetType(), name);
            if (method == null)
            {
                return;
            }
            try
            {
                object result = method.Invoke(behaviour, null);
                if (result is IEnumerator routine && !behaviour.m_destroyed)
                {
                    behaviour.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static bool IsLive(MonoBehaviour b)
        {
            return !b.m_destroyed && b.gameObject != null && b.m_awoken && b.enabled && b.gameObject.activeInHierarchy;
        }

        /// <summary>The host's frame step (not a Unity API).</summary>
        public static void Step(float deltaTime)
        {
            s_behaviours.RemoveAll(b => b.m_destroyed);

            Time.s_frameCount++;
            Time.s_unscaledDeltaTime = deltaTime;
            Time.s_unscaledTime += deltaTime;
            Time.s_realtime += deltaTime;
            Time.s_deltaTime = deltaTime * Time.timeScale;
            Time.s_time += Time.s_deltaTime;

            MonoBehaviour[] behaviours = s_behaviours.ToArray();

            foreach (MonoBehaviour b in behaviours)
            {
                if (!b.m_started && IsLive(b))
                {
                    b.m_started = true;
                    SendMessage(b, "Start");
                }
            }

            if (Time.fixedDeltaTime > 0f)
            {
                while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time)
                {
                    Time.s_fixedTime += Time.fixedDeltaTime;
                    Time.s_inFixedTimeStep = true;
                    try
                    {
                        foreach (MonoBehaviour b in behaviours)
                        {
                            if (b.m_started && IsLive(b))
                            {
                                SendMessage(b, "FixedUpdate");
                            }
                        }
                    }
                    finally
                    {
                        Time.s_inFixedTimeStep = false;
                    }
                }
            }

            foreach (MonoBehaviour b in behaviours)
            {
                if (b.m_started && IsLive(b))
                {
                    SendMessage(b, "Update");
                }
            }

            StepCoroutines(behaviours);

            foreach (MonoBehaviour b in behaviours)
            {
                if (b.m_started && IsLive(b))
                {
                    SendMessage(b, "LateUpdate");
                }
            }

            if (s_delayedDestroys.Count > 0)
            {
                foreach (KeyValuePair<Object, float> pair in s_delayedDestroys.ToArray())
                {
                    if (pair.Value <= Time.s_time)
                    {
                        s_delayedDestroys.Remove(pair);
                        Object.DestroyImmediate(pair.Key);
                    }
                }
            }
        }

        private static void StepCoroutines(MonoBehaviour[] behaviours)
        {
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.m_destroyed || b.m_coroutines.Count == 0 || b.gameObject == null || !b.gameObject.activeInHierarchy)
                {
                    continue;
                }
                foreach (Coroutine co in b.m_coroutines.ToArray())
                {
                    // a routine started or stepped already in this frame waits for the next one
                    if (co.m_lastFrame == Time.frameCount)
                    {
                        continue;
                    }
                    if (co.IsReady())
                    {
                        co.Advance();
                    }
                    if (co.m_done)
                    {
                        b.m_coroutines.Remove(co);
                    }
                }
            }
        }

    }
}
