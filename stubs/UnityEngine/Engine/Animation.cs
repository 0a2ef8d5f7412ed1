// Stand-in for the Unity engine (Animator and animation data): plain data holders. The Animator keeps its parameters
// and pending triggers; nothing plays.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public enum AnimatorUpdateMode
    {
        Normal = 0,
        AnimatePhysics = 1,
        UnscaledTime = 2
    }

    public sealed class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;

        public int nameHash
        {
            get { return Animator.StringToHash(name); }
        }
    }

    public sealed class AnimationEvent
    {
        public float time;
        public string functionName = "";
        public float floatParameter;
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public sealed class AnimationClip : Object
    {
        public float length;
        public bool isLooping;
        public AnimationEvent[] events = Array.Empty<AnimationEvent>();
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    /// <summary>Plain: the keys, evaluated by straight lines between them (clamped at both ends).</summary>
    public sealed class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys ?? Array.Empty<Keyframe>();
        }

        public float Evaluate(float time)
        {
            if (keys.Length == 0)
            {
                return 0f;
            }
            if (time <= keys[0].time)
            {
                return keys[0].value;
            }
            for (int i = 1; i < keys.Length; i++)
            {
                if (time <= keys[i].time)
                {
                    Keyframe a = keys[i - 1];
                    Keyframe b = keys[i];
                    float span = b.time - a.time;
                    // Unity evaluates between keys using each key's tangents, so this straight
                    // line matches it only where those tangents are linear.
                    return span > 0f ? a.value + (b.value - a.value) * (time - a.time) / span : b.value;
                }
            }
            return keys[keys.Length - 1].value;
        }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
        public float weight;
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
        public int shortNameHash;
        public int tagHash;
        public float normalizedTime;
        public float length;

        public bool IsTag(string tag)
        {
            return Animator.StringToHash(tag) == tagHash;
        }
    }

    /// <summary>
    /// Keeps parameters, pending triggers, layer weights and the state/clip infos the host puts in
    /// (currentState, nextState, currentClips, nextClips, inTransition); nothing plays.
    /// </summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        private readonly Dictionary<int, int> m_triggers = new Dictionary<int, int>();

        public float speed = 1f;
        public RuntimeAnimatorController runtimeAnimatorController;
        public AnimatorUpdateMode updateMode;
        public AnimatorControllerParameter[] parameters = Array.Empty<AnimatorControllerParameter>();
        public float[] layerWeights = { 1f };
        public AnimatorStateInfo currentState;
        public AnimatorStateInfo nextState;
        public bool inTransition;
        public List<AnimatorClipInfo> currentClips = new List<AnimatorClipInfo>();
        public List<AnimatorClipInfo> nextClips = new List<AnimatorClipInfo>();

        /// <summary>A stable hash of the name (the same in every run); never throws.</summary>
        public static int StringToHash(string name)
        {
            if (name == null)
            {
                return 0;
            }
            unchecked
            {
                uint hash = 2166136261u;
                foreach (char c in name)
                {
                    hash = (hash ^ c) * 16777619u;
                }
                return (int)hash;
            }
        }

        public int layerCount
        {
            get { return layerWeights.Length; }
        }

        public float GetLayerWeight(int layerIndex)
        {
            return layerIndex >= 0 && layerIndex < layerWeights.Length ? layerWeights[layerIndex] : 0f;
        }

        public void SetBool(int id, bool value) { m_bools[id] = value; }
        public void SetTrigger(int id) { m_triggers[id] = Time.frameCount; }
        public void ResetTrigger(int id) { m_triggers.Remove(id); }
        public int GetInteger(int id) { return m_ints.TryGetValue(id, out int v) ? v : 0; }

        /// <summary>
        /// As in the engine, a trigger parameter reads true from when it is set until the animator's next update
        /// (the next frame step) takes it, or until it is reset.
        /// </summary>
        public bool GetBool(int id) { return (m_triggers.TryGetValue(id, out int frame) && frame == Time.frameCount) || (m_bools.TryGetValue(id, out bool v) && v); }

        /// <summary>
        /// The layer index is ignored, so every layer reports the same current state. Unity keeps a
        /// separate state for each layer. The same holds for the next state, the transition flag
        /// and the two clip-info lists below.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            return currentState;
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            return nextState;
        }

        public bool IsInTransition(int layerIndex)
        {
            return inTransition;
        }

        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            clips.AddRange(currentClips);
        }

        public void GetNextAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            clips.AddRange(nextClips);
        }
    }
}
