// Stand-in for the host: the Unity engine's Animator component. It plays the states of its
// controller per layer (play, cross-fade, exit-time steps), advances their time every frame
// and stores parameters; no bones are posed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct AnimatorStateInfo
    {
        public float normalizedTime;
        public float length;
        public int shortNameHash;
        public int fullPathHash;
        public bool IsName(string name) { int hash = Animator.StringToHash(name); return hash == shortNameHash || hash == fullPathHash; }
    }

    public partial struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    /// <summary>Runs after every other behaviour's Update, so states played this frame are
    /// advanced before LateUpdate reads them, as the engine's animation step does.</summary>
    [DefaultExecutionOrder(30000)]
    public partial class Animator : Behaviour
    {
        [SerializeField] private RuntimeAnimatorController controller;
        public float speed = 1f;

        // ---- running state ----

        private sealed partial class Run
        {
            internal RuntimeAnimatorController.State State;
            internal float Time;
        }

        private sealed partial class LayerRun
        {
            internal RuntimeAnimatorController.Layer Layer;
            internal float Weight;
            internal Run Current, Next;
            internal float Fade, FadeDuration;
            // The default state's behaviours are told of its start on the first update.
            internal bool Started;
        }

        [NonSerialized] private LayerRun[] runs = new LayerRun[0];
        [NonSerialized] private RuntimeAnimatorController builtFor;
        [NonSerialized] private Animator builtBy;
        [NonSerialized] private Dictionary<int, float> floatValues;
        [NonSerialized] private Dictionary<int, bool> boolValues;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; Build(); }
        }

        /// <summary>(Re)builds the running layers when the controller changed or this animator
        /// was cloned from another one.</summary>
        private Animator Build()
        {
            if (builtBy == this && builtFor == controller && floatValues != null) return this;
            bool sameController = builtBy == this && builtFor == controller;
            builtBy = this; builtFor = controller;
            if (floatValues == null || !sameController)
            {
                floatValues = new Dictionary<int, float>(); boolValues = new Dictionary<int, bool>();
            }
            var layers = new List<LayerRun>();
            if (controller)
            {
                controller.Prepare();
                foreach (AnimatorControllerParameter parameter in controller.parameters ?? new AnimatorControllerParameter[0])
                {
                    int hash = parameter.nameHash;
                    if (parameter.type == AnimatorControllerParameterType.Float) floatValues[hash] = parameter.defaultFloat;
                    else boolValues[hash] = parameter.defaultBool;
                }
                foreach (RuntimeAnimatorController.Layer layer in controller.layers ?? new RuntimeAnimatorController.Layer[0])
                    layers.Add(new LayerRun { Layer = layer, Weight = layers.Count == 0 ? 1f : layer.weight });
            }
            runs = layers.ToArray();
            for (int i = 0; i < runs.Length; i++)
            {
                var states = runs[i].Layer.states ?? new RuntimeAnimatorController.State[0];
                var first = Array.Find(states, s => s.name == runs[i].Layer.defaultState) ?? (states.Length > 0 ? states[0] : null);
                if (first != null) runs[i].Current = new Run { State = first };
            }
            return this;
        }

        private LayerRun[] Runs => Build().runs;

        // ---- hashes ----

        private static readonly uint[] crcTable = MakeCrcTable();
        private static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        /// <summary>The CRC-32 of the UTF-8 name, as a signed int.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
                crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return unchecked((int)(crc ^ 0xFFFFFFFFu));
        }

        // ---- layers ----

        public int GetLayerIndex(string layerName) => Array.FindIndex(Runs, r => r.Layer.name == layerName);
        public float GetLayerWeight(int layerIndex) => layerIndex >= 0 && layerIndex < Runs.Length ? Runs[layerIndex].Weight : 0f;

        // ---- parameters ----

        public AnimatorControllerParameter[] parameters => controller && controller.parameters != null
            ? (AnimatorControllerParameter[])controller.parameters.Clone() : new AnimatorControllerParameter[0];

        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => Build().floatValues.TryGetValue(id, out float value) ? value : 0f;
        public void SetFloat(string name, float value) { if (Declared(name)) SetFloat(StringToHash(name), value); }
        /// <summary>
        /// Unlike the string overload, this stores any id whether or not the controller declares
        /// it, and GetFloat then returns that value; in Unity an undeclared id is left unset and a
        /// warning is logged.
        /// </summary>
        public void SetFloat(int id, float value) => Build().floatValues[id] = value;
        /// <summary>Moves the value toward the target with the damping time constant.</summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) { if (Declared(name)) SetFloat(StringToHash(name), value, dampTime, deltaTime); }
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float current = GetFloat(id);
            SetFloat(id, dampTime <= 0f ? value : current + (value - current) * (1f - Mathf.Exp(-deltaTime / dampTime)));
        }
        public void SetBool(string name, bool value) { if (Declared(name)) SetBool(StringToHash(name), value); }
        /// <summary>
        /// Like the float id overload, this stores an undeclared id too, where Unity would leave it
        /// unset and log a warning.
        /// </summary>
        public void SetBool(int id, bool value) => Build().boolValues[id] = value;

        /// <summary>A parameter the controller doesn't declare is not set; that is said once.</summary>
        private bool Declared(string parameter)
        {
            int id = StringToHash(parameter);
            if (Build().floatValues.ContainsKey(id) || boolValues.ContainsKey(id)) return true;
            // Here the warning is printed once per controller and parameter name, while Unity
            // warns on every call with an undeclared name.
            if (warned.Add((controller ? controller.name : "") + "/" + parameter)) Console.WriteLine($"[anim] {name}: parameter '{parameter}' not declared");
            return false;
        }

        // ---- states ----

        private int FindState(string stateName, int layer, out RuntimeAnimatorController.State state)
        {
            state = null;
            var layers = Runs;
            for (int i = 0; i < layers.Length; i++)
            {
                if (layer >= 0 && i != layer) continue;
                string prefix = layers[i].Layer.name + ".";
                foreach (var candidate in layers[i].Layer.states ?? new RuntimeAnimatorController.State[0])
                    if (candidate.name == stateName || prefix + candidate.name == stateName) { state = candidate; return i; }
            }
            return -1;
        }

        private static readonly HashSet<string> warned = new HashSet<string>();
        private int Resolve(string stateName, int layer, out RuntimeAnimatorController.State state)
        {
            int found = FindState(stateName, layer, out state);
            if (found < 0)
            {
                string key = (controller ? controller.name : "") + "/" + layer + "/" + stateName;
                if (warned.Add(key)) Console.WriteLine($"[anim] {name}: state '{stateName}' not found on layer {layer}");
            }
            return found;
        }

        private float StateSpeed(RuntimeAnimatorController.State state)
        {
            float multiplier = string.IsNullOrEmpty(state.speedParameter) ? 1f : GetFloat(state.speedParameter);
            return state.speed * multiplier;
        }

        private AnimatorStateInfo Info(int layer, Run run)
        {
            if (run == null) return default;
            var state = run.State;
            float length = state.Length;
            return new AnimatorStateInfo
            {
                normalizedTime = run.Time / length,
                length = length,
                shortNameHash = StringToHash(state.name),
                fullPathHash = StringToHash(runs[layer].Layer.name + "." + state.name),
            };
        }

        private void Exit(int layer, Run run)
        {
            if (run == null) return;
            foreach (StateMachineBehaviour behaviour in run.State.behaviours ?? new StateMachineBehaviour[0])
                if (behaviour) behaviour.OnStateExit(this, Info(layer, run), layer);
        }

        private void Begin(int layer, Run run)
        {
            foreach (StateMachineBehaviour behaviour in run.State.behaviours ?? new StateMachineBehaviour[0])
                if (behaviour) behaviour.OnStateEnter(this, Info(layer, run), layer);
        }

        /// <summary>Jumps straight to the state, ending any cross-fade.</summary>
        private void Jump(int layer, RuntimeAnimatorController.State state, float seconds)
        {
            // The state switch and the OnStateExit and OnStateEnter calls happen at once, during
            // the Play call. In Unity, Play takes effect at the animator's next update, so
            // GetCurrentAnimatorStateInfo called right after Play still reports the old state
            // there. Here it already reports the new one.
            LayerRun lr = runs[layer];
            Run previous = lr.Current, pending = lr.Next;
            lr.Current = new Run { State = state, Time = seconds };
            lr.Next = null; lr.Started = true;
            Exit(layer, pending);
            Exit(layer, previous);
            Begin(layer, lr.Current);
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            int index = Resolve(stateName, layer, out var state);
            if (index < 0) return;
            LayerRun lr = runs[index];
            // Without a time, a state that is already playing just keeps playing.
            if (float.IsNegativeInfinity(normalizedTime))
            {
                if (lr.Current != null && lr.Current.State == state && lr.Next == null) return;
                normalizedTime = 0f;
            }
            Jump(index, state, normalizedTime * state.Length);
        }

        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity)
        {
            int index = Resolve(stateName, layer, out var state);
            if (index < 0) return;
            LayerRun lr = runs[index];
            if (float.IsNegativeInfinity(fixedTime))
            {
                if (lr.Current != null && lr.Current.State == state && lr.Next == null) return;
                fixedTime = 0f;
            }
            Jump(index, state, fixedTime);
        }

        private void Fade(int index, RuntimeAnimatorController.State state, float seconds, float startSeconds)
        {
            LayerRun lr = runs[index];
            if (seconds <= 0f || lr.Current == null) { Jump(index, state, startSeconds); return; }
            // A fade already running is cut: its target becomes the source.
            if (lr.Next != null) { Exit(index, lr.Current); lr.Current = lr.Next; }
            lr.Next = new Run { State = state, Time = startSeconds };
            lr.Fade = 0f; lr.FadeDuration = seconds; lr.Started = true;
            Begin(index, lr.Next);
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1,
            float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
        {
            int index = Resolve(stateName, layer, out var state);
            if (index < 0) return;
            // normalizedTransitionTime is ignored here, so the fade always starts from its
            // beginning; Unity uses it to start the transition partway through.
            Fade(index, state, fixedTransitionDuration, fixedTimeOffset);
        }

        public bool IsInTransition(int layerIndex) => layerIndex >= 0 && layerIndex < Runs.Length && runs[layerIndex].Next != null;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
            => layerIndex >= 0 && layerIndex < Runs.Length ? Info(layerIndex, runs[layerIndex].Current) : default;

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
            => layerIndex >= 0 && layerIndex < Runs.Length ? Info(layerIndex, runs[layerIndex].Next) : default;

        private void Clips(int layerIndex, bool next, List<AnimatorClipInfo> into)
        {
            into.Clear();
            if (layerIndex < 0 || layerIndex >= Runs.Length) return;
            LayerRun lr = runs[layerIndex];
            Run run = next ? lr.Next : lr.Current;
            if (run == null || !run.State.clipObject) return;
            float progress = lr.Next == null ? 0f : Mathf.Clamp01(lr.Fade / lr.FadeDuration);
            into.Add(new AnimatorClipInfo { clip = run.State.clipObject, weight = next ? progress : 1f - progress });
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) { var list = new List<AnimatorClipInfo>(); Clips(layerIndex, false, list); return list.ToArray(); }
        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) => Clips(layerIndex, false, clips);
        public void GetNextAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) => Clips(layerIndex, true, clips);

        // ---- time ----

        /// <summary>Advances every layer: state time by the state's speed, cross-fades, and
        /// exit-time steps of non-looping states; then tells the state behaviours.</summary>
        public void Update(float deltaTime)
        {
            var layers = Runs;
            for (int i = 0; i < layers.Length; i++)
            {
                LayerRun lr = layers[i];
                if (lr.Current == null) continue;
                if (!lr.Started) { lr.Started = true; Begin(i, lr.Current); }
                float dt = deltaTime * speed;
                lr.Current.Time += dt * StateSpeed(lr.Current.State);
                if (lr.Next != null)
                {
                    lr.Next.Time += dt * StateSpeed(lr.Next.State);
                    lr.Fade += dt;
                    if (lr.Fade >= lr.FadeDuration) { Run left = lr.Current; lr.Current = lr.Next; lr.Next = null; Exit(i, left); }
                }
                else
                {
                    var state = lr.Current.State;
                    bool when = !string.IsNullOrEmpty(state.nextWhen);
                    if (when ? boolValues.TryGetValue(StringToHash(state.nextWhen), out bool on) && on
                        : !state.Looping && !string.IsNullOrEmpty(state.next) && lr.Current.Time >= state.Length)
                    {
                        float overflow = when ? 0f : lr.Current.Time - state.Length;
                        if (FindState(state.next, i, out var target) == i) Fade(i, target, state.nextDuration, overflow);
                        else Resolve(state.next, i, out _);
                    }
                }
                foreach (Run run in new[] { lr.Current, lr.Next })
                    if (run != null)
                        foreach (StateMachineBehaviour behaviour in run.State.behaviours ?? new StateMachineBehaviour[0])
                            if (behaviour) behaviour.OnStateUpdate(this, Info(i, run), i);
            }
        }

        // The player loop's Update message: one animation step per frame.
        private void Update() { if (controller) Update(Time.deltaTime); }
    }
}
