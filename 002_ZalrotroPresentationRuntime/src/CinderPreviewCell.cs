using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One cell of a Cinders skill preview, together with how that cell is classified.
    /// </summary>
    public readonly struct CinderPreviewCell
    {
        /// <summary>
        /// Readonly struct: a cell and its kind are fixed once constructed.
        /// </summary>
        public readonly Cell Cell;
        public readonly CinderPreviewKind Kind;

        public CinderPreviewCell(Cell cell, CinderPreviewKind kind)
        {
            Cell = cell;
            Kind = kind;
        }
    }
}
