/*
 * Maps simulation grid cells to Unity world positions on the x–z plane and back, with one CellSize
 * per cell.
 */
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public static class GridWorldMapping
    {
        public const float CellSize = 1f;

        public static Vector3 CellCenterToWorld(Cell cell, float worldY = 0f)
        {
            // Adding 0.5 centres the point, so cell (2, 3) gives (2.5, worldY, 3.5).
            return new Vector3((cell.X + 0.5f) * CellSize, worldY, (cell.Y + 0.5f) * CellSize);
        }

        public static Vector3 CellPositionToWorld(Vec2 cellPosition, float worldY = 0f)
        {
            return new Vector3((cellPosition.X + 0.5f) * CellSize, worldY, (cellPosition.Y + 0.5f) * CellSize);
        }

        public static Cell WorldToCell(Vector3 world)
        {
            // Flooring keeps negative positions right: x of -0.3 gives cell -1, not 0.
            return new Cell(
                Mathf.FloorToInt(world.x / CellSize),
                Mathf.FloorToInt(world.z / CellSize));
        }
    }
}
