/*
 * Stores one rest angle in degrees for each direction key, in two serialized lists kept
 * index-aligned so that directions[i] pairs with restDeg[i].
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation
{
    public sealed class RigPaintBoneRestPose : MonoBehaviour
    {
        [SerializeField] private List<string> directions = new List<string>();
        [SerializeField] private List<float> restDeg = new List<float>();

        public void Set(string direction, float deg)
        {
            // Set overwrites a known key in place and appends a new key to both lists together, so
            // each key appears once.
            int i = directions.IndexOf(direction);
            if (i >= 0)
            {
                restDeg[i] = deg;
            }
            else
            {
                directions.Add(direction);
                restDeg.Add(deg);
            }
        }

        public bool TryGet(string direction, out float deg)
        {
            int i = directions.IndexOf(direction);
            // A missing direction yields 0 and false.
            deg = i >= 0 ? restDeg[i] : 0f;
            return i >= 0;
        }
    }
}
