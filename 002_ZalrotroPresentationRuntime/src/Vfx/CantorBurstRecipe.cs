/*
 * Describes one skill's burst as a list of layer specs plus size and time caps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public sealed class CantorBurstRecipe
    {
        public string SkillId;

        public List<CantorLayerSpec> Layers = new List<CantorLayerSpec>();

        public float WidthCap = 1.8f;

        public float HeightCap = 2.8f;

        public float MaxTotalSeconds = 2.2f;

        /// <summary>
        /// Takes the latest end over every staggered copy of every layer. A Count of zero or less
        /// still counts one copy, and no layers gives 0. Example: EndSeconds 0.8, Count 3, stagger
        /// 0.2 gives 1.2.
        /// </summary>
        public float TotalSeconds
        {
            get
            {
                float total = 0f;
                foreach (CantorLayerSpec layer in Layers)
                {
                    for (int i = 0; i < Mathf.Max(1, layer.Count); i++)
                    {
                        total = Mathf.Max(total, layer.LayerEnd(i));
                    }
                }

                return total;
            }
        }
    }
}
