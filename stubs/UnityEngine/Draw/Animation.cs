// Stand-in for the Unity engine (it can't be had here): animators keep their controller, parameters and current state and pose nothing; holds only what the client calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public class AnimationClip : Object
    {
        // Clip length in seconds (the engine derives it from the curves; here it is set by whoever builds the clip).
        public float length { get; set; }
    }

    // A controller here is a list of states on layer 0, each playing one clip.
    public class RuntimeAnimatorController : Object
    {
        private readonly List<string> _states = new List<string>();
        private readonly List<AnimationClip> _clips = new List<AnimationClip>();

        public AnimationClip[] animationClips => _clips.ToArray();

        internal bool HasState(int stateHash)
        {
            foreach (string s in _states) if (Animator.StringToHash(s) == stateHash) return true;
            return false;
        }
    }

    public class Animator : Behaviour
    {
        private Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        private Dictionary<int, float> _floats = new Dictionary<int, float>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }

        // The state last entered on layer 0 and the seconds spent in it.
        internal int CurrentStateHash { get; private set; }
        internal float StateTime { get; private set; }

        // A clone starts from the original's parameter values but keeps its own.
        internal override void AfterStandInClone()
        {
            _bools = new Dictionary<int, bool>(_bools);
            _floats = new Dictionary<int, float>(_floats);
        }

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (char ch in name)
            {
                crc ^= (byte)ch;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return (int)(crc ^ 0xFFFFFFFFu);
        }

        public bool HasState(int layerIndex, int stateID) => layerIndex == 0 && runtimeAnimatorController != null && runtimeAnimatorController.HasState(stateID);

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (!HasState(0, stateNameHash)) return;
            bool restart = !float.IsNegativeInfinity(normalizedTime) || stateNameHash != CurrentStateHash;
            CurrentStateHash = stateNameHash;
            if (restart) StateTime = 0f;
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
            => CrossFadeInFixedTime(StringToHash(stateName), fixedTransitionDuration, layer, fixedTimeOffset);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            if (!HasState(0, stateHashName)) return;
            CurrentStateHash = stateHashName;
            StateTime = fixedTimeOffset;
        }

        public void SetBool(string name, bool value) => _bools[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => _floats[id] = value;

        // Back to the controller's defaults: no parameters set, no state entered.
        public void Rebind()
        {
            _bools.Clear(); _floats.Clear();
            CurrentStateHash = 0; StateTime = 0f;
        }

        public void Update(float deltaTime) => StateTime += deltaTime * speed;
    }
}
