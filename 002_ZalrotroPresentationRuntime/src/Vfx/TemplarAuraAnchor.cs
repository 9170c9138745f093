using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Where a Templar aura stands and how its layers take their colour: the unit's ground point
    /// from the interpolated render position, with the snapshot position as the fallback (so it
    /// stays readable while the rig is culled), and a tint multiplied into a placed layer.
    /// </summary>
    public static class TemplarAuraAnchor
    {
        /// <summary>The unit's feet on the terrain; the origin when the source knows no such unit.</summary>
        public static Vector3 GroundOf(IVfxEventSource source, EntityId id)
        {
            if (source == null)
            {
                return Vector3.zero;
            }

            if (source.TryGetRenderPosition(id, out Vec2 render))
            {
                return GridWorldMapping.CellPositionToWorld(render, source.SampleTerrainHeight(render));
            }

            if (source.TryGetEntitySnapshot(id, out EntitySnapshot snapshot))
            {
                return GridWorldMapping.CellPositionToWorld(snapshot.Position, source.SampleTerrainHeight(snapshot.Position));
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Multiplies <paramref name="tint"/>'s colour into a layer after it was placed (its fade
        /// stays as placed). A procedural layer keeps its missing-art marker colour.
        /// </summary>
        public static void Tint(WarlockVfxLayer layer, Color tint)
        {
            if (layer == null || layer.Renderer == null || layer.Procedural)
            {
                return;
            }

            Color c = layer.Renderer.color;
            layer.Renderer.color = new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a);
        }
    }
}
