// Stand-in for the host: the Unity engine's animator controller asset and animation clips
// (layers, states, clips with name/length/loop, parameters), in a plain form the JSON asset
// loader fills by field names.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4 }

    [Serializable]
    public partial class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
        public float defaultFloat;
        public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>An animation clip; one shared instance per clip name, so a clip named by a
    /// controller and the same clip named by another asset are the same object.</summary>
    public partial class AnimationClip : Object
    {
        public float length;
        public bool isLooping;

        private static readonly Dictionary<string, AnimationClip> byName = new Dictionary<string, AnimationClip>(StringComparer.Ordinal);

        /// <summary>The shared clip of that name (created with length 0 when first named).</summary>
        public static AnimationClip Named(string clipName)
        {
            if (clipName == null) return null;
            if (!byName.TryGetValue(clipName, out AnimationClip clip) || !clip)
                byName[clipName] = clip = new AnimationClip { name = clipName };
            return clip;
        }
    }

    /// <summary>The animator controller: layers of states, each state playing one clip (or none),
    /// and the parameter list.</summary>
    public partial class RuntimeAnimatorController : Object
    {
        [Serializable]
        public partial class State
        {
            public string name = "";
            /// <summary>Clip name; empty for a state that plays nothing (e.g. "Empty").</summary>
            public string clip = "";
            public float length;
            public bool loop;
            public float speed = 1f;
            /// <summary>Float parameter multiplying the state's speed (e.g. "Roll.playbackRate").</summary>
            public string speedParameter = "";
            /// <summary>State entered when a non-looping state reaches its end (exit-time transition).</summary>
            public string next = "";
            /// <summary>Cross-fade seconds of that exit transition.</summary>
            public float nextDuration;
            /// <summary>Bool parameter that, once true, takes the state to `next` without waiting for its end.</summary>
            public string nextWhen = "";
            public StateMachineBehaviour[] behaviours = new StateMachineBehaviour[0];

            [NonSerialized] internal AnimationClip clipObject;
            internal float Length => length > 0f ? length : clipObject && clipObject.length > 0f ? clipObject.length : 1f;
            internal bool Looping => loop || clipObject && clipObject.isLooping;
        }

        [Serializable]
        public partial class Layer
        {
            public string name = "";
            public float weight = 1f;
            /// <summary>State played when the controller starts; the first state when empty.</summary>
            public string defaultState = "";
            public State[] states = new State[0];
        }

        public Layer[] layers = new Layer[0];
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];

        [NonSerialized] private AnimationClip[] clips;

        /// <summary>Links each state to its shared clip; run lazily once the fields are filled.</summary>
        internal void Prepare()
        {
            if (clips != null) return;
            var list = new List<AnimationClip>();
            foreach (Layer layer in layers ?? new Layer[0])
                foreach (State state in layer.states ?? new State[0])
                {
                    if (string.IsNullOrEmpty(state.clip)) continue;
                    AnimationClip clip = AnimationClip.Named(state.clip);
                    if (state.length > 0f) clip.length = state.length;
                    if (state.loop) clip.isLooping = true;
                    state.clipObject = clip;
                    if (!list.Contains(clip)) list.Add(clip);
                }
            clips = list.ToArray();
        }

        public AnimationClip[] animationClips { get { Prepare(); return clips; } }
    }

    /// <summary>A script attached to controller states; the animator calls it as states are
    /// entered, updated and left.</summary>
    public abstract partial class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }
}
