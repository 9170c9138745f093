/*
 * Centres a tip over its cell and clamps it inside the root; if it cannot fit, the left margin
 * wins.
 */
namespace Zalrotro.Presentation.Runtime;

using UnityEngine;

public static class SkillTipLayout
{
    public static float Left(float cellCenterX, float tipWidth, float rootWidth,
        float margin) =>
        Mathf.Max(margin, Mathf.Min(cellCenterX - tipWidth * 0.5f,
            rootWidth - tipWidth - margin));
}
