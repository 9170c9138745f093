using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// One magic cylinder: a shared side-wall mesh carrying a column texture. Shared so a screen of
    /// casts builds one mesh and one material per texture. Used by the casting column and its surface
    /// drawing, and by the effect-size viewer hosting either in the same room.
    /// </summary>
    public static class CastCylinderVisual
    {
        public static Transform Create(string name, Transform parent, Sprite sprite, Color tint,
            bool additive, float bottomRadius, float topRadius, float height)
        {
            // A parent of null leaves the object at scene root.
            var castObject = new GameObject(name);
            if (parent != null)
            {
                // Passing false keeps the local transform as created, so the column sits at the
                // parent's origin.
                castObject.transform.SetParent(parent, false);
            }

            // Twenty sides matches the mesh builder's default, so every column with equal
            // dimensions and tint shares one cached mesh.
            castObject.AddComponent<MeshFilter>().sharedMesh = CastCylinderMesh.GetOrBuild(
                bottomRadius, topRadius, height, tint, 20);
            MeshRenderer renderer = castObject.AddComponent<MeshRenderer>();
            // The column is emissive art; shadows from or onto it would be wrong and cost a shadow
            // pass.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Only the sprite's texture is used; any sprite rectangle within an atlas is ignored,
            // since the mesh UVs span 0..1.
            renderer.sharedMaterial = CastCylinderMaterial.GetForTexture(sprite.texture, additive);
            return castObject.transform;
        }
    }
}
