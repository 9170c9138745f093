/*
 * Builds one deduplicated pool of spawn cells from an arena and draws start and respawn cells from
 * it with a caller-supplied Random. Each picker rebuilds the pool through Build on every call, so
 * between calls only the Random's state carries over.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation;

/// <summary>
/// 引き寄せ戦と同型のスポーン選出（本物 SpawnPool.PickStartCells の単純化版・視覚のみ）。
/// シャッフルバッグ不変条件を保つため、開幕はプールを1周ぶんずつ消費する。
/// </summary>
public static class SpawnPool
{
    /// <summary>開幕スポーン選出専用の seed 由来 RNG 初期化（引き寄せ戦: seed * 1000003 ^ 0x5A17E5）。</summary>
    public static System.Random CreateStartRng(int rngSeed) => new System.Random(rngSeed * 1000003 ^ 0x5A17E5);

    /// <summary>
    /// The pool lists team A cells, then team B cells, then extra cells, and skips repeats. For
    /// example, A = {(1,1),(2,2)} and B = {(2,2),(3,3)} give (1,1),(2,2),(3,3), and that order
    /// decides which cell each random index maps to.
    /// </summary>
    public static IReadOnlyList<Cell> Build(ArenaLayout arena)
    {
        var pool = new List<Cell>();
        var seen = new HashSet<Cell>();

        void AddAll(IReadOnlyList<Cell> cells)
        {
            for (int index = 0; index < cells.Count; index++)
            {
                if (seen.Add(cells[index]))
                {
                    pool.Add(cells[index]);
                }
            }
        }

        AddAll(arena.GetTeamSpawnCells(Team.A));
        AddAll(arena.GetTeamSpawnCells(Team.B));
        AddAll(arena.ExtraSpawnCells);
        return pool;
    }

    /// <summary>開幕: プールを1周ぶんずつ消費してからリシャッフルする。</summary>
    public static IReadOnlyList<Cell> PickStartCells(ArenaLayout arena, int count, Random rng)
    {
        IReadOnlyList<Cell> pool = Build(arena);
        var picked = new List<Cell>(count);
        // An empty pool returns an empty list so the loop below cannot spin forever, and the
        // caller then sees fewer cells than count.
        if (pool.Count == 0)
        {
            return picked;
        }

        var remaining = new List<Cell>();
        // With a 3-cell pool and count 5, the first three picks take each cell once. The bag then
        // refills, and the last two come from a fresh full copy.
        while (picked.Count < count)
        {
            if (remaining.Count == 0)
            {
                remaining.AddRange(pool);
            }

            int pick = rng.Next(remaining.Count);
            picked.Add(remaining[pick]);
            remaining.RemoveAt(pick);
        }

        return picked;
    }

    /// <summary>
    /// 復帰候補 = 死亡時の他チーム生存者（比較対象）から
    /// enemyClearCells より離れたセル（候補が無ければ全プール → プールが空なら初期スポーン）。
    /// </summary>
    public static Cell PickRespawnCell(ArenaLayout arena, IReadOnlyList<Cell> livingEnemyCells, double enemyClearCells, Random rng)
    {
        IReadOnlyList<Cell> pool = Build(arena);
        if (pool.Count == 0)
        {
            return arena.PlayerSpawnCell;
        }

        // Comparing squared distances avoids a square root. Because the test uses <=, a cell
        // exactly enemyClearCells away counts as too close.
        double clearSq = enemyClearCells * enemyClearCells;
        var candidates = new List<Cell>();
        foreach (Cell cell in pool)
        {
            bool clear = true;
            for (int index = 0; index < livingEnemyCells.Count && clear; index++)
            {
                int dx = cell.X - livingEnemyCells[index].X;
                int dy = cell.Y - livingEnemyCells[index].Y;
                if (dx * dx + dy * dy <= clearSq)
                {
                    clear = false;
                }
            }

            if (clear)
            {
                candidates.Add(cell);
            }
        }

        // With no living enemies the inner loop never runs, so every pool cell is a candidate.
        var from = candidates.Count > 0 ? (IReadOnlyList<Cell>)candidates : pool;
        return from[rng.Next(from.Count)];
    }
}
