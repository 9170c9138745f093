/*
 * Keeps one on/off flag per slow kind and counts how many are on. Flags do not stack, so applying
 * twice and expiring once turns a kind off.
 */
namespace Zalrotro.Presentation.Runtime.Vfx
{
    public sealed class SlowStackVisualState
    {
        public enum Kind { Move, Cast, Attack }

        /// <summary>
        /// Three slots, indexed by casting the three Kind values.
        /// </summary>
        private readonly bool[] _active = new bool[3];

        public bool IsActive(Kind kind) { return _active[(int)kind]; }

        public void Apply(Kind kind) { _active[(int)kind] = true; }

        public void Expire(Kind kind) { _active[(int)kind] = false; }

        public int ActiveCount
        {
            get
            {
                int n = 0;
                foreach (bool a in _active) if (a) n++;
                return n;
            }
        }

        public bool AnyActive { get { return ActiveCount > 0; } }
    }
}
