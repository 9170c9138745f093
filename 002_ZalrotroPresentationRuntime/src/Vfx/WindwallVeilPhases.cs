/*
 * Holds the pure math behind the wind-wall veil effect, as constants plus stateless functions that
 * renderers call with elapsed seconds. `FootRadius`, `DomeProfile` and `DomePoint` define the
 * surface, and the glowing lines, hit point and side rings are all placed on it. The timing
 * functions cover appearing (height rise and draw-on), sustaining (travelling glow and breathing),
 * the foot ring, sparkles, hit effects (spark, shards, arcs, brightening, wisps) and unravelling
 * into gaps. `OuterEdges` and `BoundaryCrossing` work on grid cells, finding the outline of a live
 * cell group and where an attack enters it.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    // 風見のヴェールの見た目の数を決める役（Unity・Input System に依存しない純粋クラス）。
    //
    // ヴェールの底は角の丸い四角（半径 1.6 セル、指数 2.2 のスーパー楕円）で、上へ 2.1 セルの山になる。
    // 断面は円錐ではなく `h(ρ) ∝ (1−ρ²)^0.45` の滑らかな山。
    //
    // 影と放射物と予告線はこのヴェールの外郭そのものなので、その半径（`FootRadius`）と高さ
    // （`DomeProfile`）もここに置く。
    public static class WindwallVeilPhases
    {
        // ── 外郭 ──
        public const float FootHalfExtent = 1.6f;
        /// <summary>
        /// An exponent of 2 would give a circle; larger values make the square corners sharper.
        /// </summary>
        public const float FootExponent = 2.2f;
        public const float DomeHeight = 2.1f;
        /// <summary>
        /// Below 1, so the dome rises steeply near the foot and flattens at the top.
        /// </summary>
        public const float ProfileExponent = 0.45f;

        // ── 表面の光（光る格子） ──
        public const int SpiralCount = 6;
        public const int RingCount = 2;
        public const int LineCount = 8;             // SpiralCount + RingCount
        public const float SpiralTurn1Deg = 150f;
        public const float SpiralTurn2Deg = 120f;
        public const float SpiralEndRho = 0.7f;     // 山の線が終わる半径の割合
        public const float RingTurns = 0.75f;       // 側面の環の巻き
        public const float LineCoreHalf = 0.035f;   // コアの半幅（ワールド）
        public const float LineGlowWidth = 0.14f;
        public const float LineCoreAlpha = 0.85f;
        public const float LineGlowAlpha = 0.25f;
        /// <summary>
        /// Number of segments each line's path is split into.
        /// </summary>
        public const int SegmentsPerLine = 48;
        public const float TaperFraction = 0.15f;   // 線の両端で細らせる割合
        public const float HeadFade = 0.1f;         // 描画前線の手前で薄くする幅

        // フェーズ〈出現〉= Bloom
        public const float AppearSeconds = 0.45f;
        public const float RiseStartHeight = 0.35f;

        // フェーズ〈継続〉の脈動（線に沿って流れる輝き）
        public const float TravelPeriodSeconds = 1.4f;
        public const float TravelFrequency = 1.6f;
        public const float TravelMin = 0.45f;
        public const float BreathPeriodSeconds = 2.4f;
        public const float BreathMin = 0.85f;

        // フェーズ〈消失〉= Collapse
        public const float EndSeconds = 0.7f;

        // ── 足元のリング ──
        public const float RingCoreHalf = 0.04f;
        public const float RingGlowWidth = 0.12f;
        public const float RingCoreAlpha = 0.5f;
        public const float RingGlowAlpha = 0.14f;
        public const float RingDrawSeconds = 0.12f;   // エッジ順
        public const float RingFlashSeconds = 0.2f;   // 展開直後の脈
        public const float RingFlashScale = 1.5f;
        public const float RingEndSeconds = 0.35f;

        // ── 宙を漂う星 ──
        public const int SparkleCount = 10;
        public const float SparkleMinCells = 0.07f;   // サイズの範囲（セル）
        public const float SparkleMaxCells = 0.12f;

        // ── 被弾 ──
        public const float HitHeightCells = 0.8f;     // ヴェールの表面上の命中点の高さ

        // 火花（サイズの単位はセル）
        public const float SparkSeconds = 0.35f;
        public const float SparkStartCells = 0.9f;    // 出現時の大きさ
        public const float SparkEndCells = 1.2f;
        public const float SparkGrowSeconds = 0.15f;  // 拡大は約 0.15 秒

        // 散る破片
        public const int ShardCount = 5;
        public const float ShardTravelCells = 0.4f;
        public const float ShardSeconds = 0.3f;
        public const float ShardCells = 0.12f;

        // 突き刺さった光の筋
        public const float ArcLeadCells = 0.6f;
        public const float ArcLengthCells = 1.6f;
        /// <summary>
        /// 筋の立ち上がり角（度）。
        /// </summary>
        public const float ArcClimbDeg = 35f;

        /// <summary>
        /// 筋のたわみ（セル）。
        /// </summary>
        public const float ArcBendCells = 0.5f;
        public const float ArcHeadSeconds = 0.18f;
        public const float ArcTailStartSeconds = 0.1f;
        public const float ArcSeconds = 0.5f;
        public const float ArcSoft = 0.12f;           // 両端の減衰幅
        public const float ArcCoreHalf = 0.05f;
        public const float ArcGlowWidth = 0.18f;
        public const float ArcCoreAlpha = 1f;
        public const float ArcGlowAlpha = 0.3f;
        public const int MaxArcs = 4;
        public const int ArcSegments = 20;

        // 命中点周辺の明滅
        public const float BrightenRadiusCells = 1.2f;
        public const float BrightenGain = 1.2f;
        public const float BrightenSeconds = 0.3f;

        // 淡い風の帯
        public const float WispSeconds = 0.6f;
        public const float WispSpawnWindow = 0.15f;
        public const float WispOutCells = 0.6f;
        public const float WispUpCells = 0.5f;
        public const float WispWidthCells = 1.0f;
        public const float WispHeightCells = 0.5f;
        /// <summary>
        /// Must stay at least 2, or `WispDelay` divides by zero.
        /// </summary>
        public const int WispCount = 5;               // WispDelay は i/(WispCount−1) で 0 から 1 に届く

        // 命中時の星屑
        public const float SparkleEndSeconds = 0.5f;
        public const float SparkleRiseCells = 0.5f;

        // フェーズ〈削れる〉
        public const float UnravelOutCells = 0.4f;
        public const float UnravelUpCells = 0.3f;

        /// <summary>
        /// 削れきったときの隙の最大（セル）。
        /// </summary>
        public const float UnravelGapMax = 0.6f;

        /// <summary>
        /// Quadratic ease-out with the input clamped: 0.5 gives 0.75, and anything at or past 1
        /// gives 1.
        /// </summary>
        public static float EaseOut(float t)
        {
            t = Clamp01(t);
            return 1f - (1f - t) * (1f - t);
        }
        /// <summary>
        /// Superellipse radius in the direction `angle`. At angle 0 it is 1.6; at 45° each term is
        /// about 0.467, their sum 0.933 raised to 1/2.2 is about 0.969, so the radius is about 1.65
        /// and the corners reach a little further out.
        /// </summary>
        public static float FootRadius(float angle)
        {
            double a = Math.Abs(Math.Cos(angle));
            double b = Math.Abs(Math.Sin(angle));
            return FootHalfExtent / (float)Math.Pow(Math.Pow(a, FootExponent) + Math.Pow(b, FootExponent), 1.0 / FootExponent);
        }
        /// <summary>
        /// `rho` is the fraction of the foot radius; 0 gives the full 2.1 × scale, 1 or more gives
        /// 0, and 0.5 gives 2.1 × 0.75^0.45 ≈ 1.85.
        /// </summary>
        public static float DomeProfile(float rho, float heightScale = 1f)
        {
            return DomeHeight * heightScale * (float)Math.Pow(Math.Max(0d, 1d - rho * rho), ProfileExponent);
        }
        /// <summary>
        /// X and Y are horizontal and Z is height; scaling `rho` by the foot radius in the same
        /// direction keeps every line inside the rounded-square outline.
        /// </summary>
        public static (float X, float Y, float Z) DomePoint(float angle, float rho, float heightScale = 1f)
        {
            float footR = FootRadius(angle);
            float r = footR * rho;
            return (r * (float)Math.Cos(angle), r * (float)Math.Sin(angle), DomeProfile(rho, heightScale));
        }

        /// <summary>高さの割合（0〜1）から ρ を逆算する（側面のリングを置く高さから半径を求める）。</summary>
        public static float RhoAtHeightFraction(float heightFraction)
        {
            // Inverts `DomeProfile`: height fraction f = (1−ρ²)^0.45, so ρ = √(1 − f^(1/0.45)).
            // The ring heights 0.25 and 0.55 give ρ ≈ 0.977 and ≈ 0.857.
            return (float)Math.Sqrt(Math.Max(0d, 1d - Math.Pow(Clamp01(heightFraction), 1d / ProfileExponent)));
        }

        public static readonly float[] RingHeightFraction = { 0.25f, 0.55f };
        public static readonly float[] SpiralPeakRho = { 0.30f, 0.42f, 0.25f, 0.45f, 0.34f, 0.38f };

        /// <summary>
        /// Valid lines are 0–7; higher numbers would go past the end of `RingHeightFraction` in
        /// `LinePoint`.
        /// </summary>
        public static bool IsRing(int line) => line >= SpiralCount;

        /// <summary>線の始点の角度。</summary>
        public static float LineStartAngle(int line)
        {
            if (!IsRing(line))
            {
                return line * (float)Math.PI / 3f;          // 60度おき
            }
            // Ring 6 starts at 0.5 rad and ring 7 half a turn later, at π + 0.5.
            return (line - SpiralCount) * (float)Math.PI + 0.5f;
        }

        /// <summary>
        /// 線 line の径路 s（0〜1）上の点。`heightScale` は出現中に `HeightScale` の値を渡す。
        /// </summary>
        public static (float X, float Y, float Z) LinePoint(int line, float s, float heightScale = 1f)
        {
            // Rings circle at a fixed ρ, sweeping 0.75 of a turn.
            s = Clamp01(s);
            float startAngle = LineStartAngle(line);
            if (IsRing(line))
            {
                int ring = line - SpiralCount;
                float angle = startAngle + s * RingTurns * 2f * (float)Math.PI;
                float rho = RhoAtHeightFraction(RingHeightFraction[ring]);
                return DomePoint(angle, rho, heightScale);
            }

            // Up to this point along the path a spiral moves inward from the foot to its peak
            // radius; after it, the spiral moves back out to `SpiralEndRho`. Both legs use the
            // cosine ease so the speed is zero at each turn.
            float growEnd = 0.5555556f;
            float peak = SpiralPeakRho[line];
            float rho2;
            if (s < growEnd)
            {
                rho2 = Lerp(1f, peak, Smooth(s / growEnd));
            }
            else
            {
                rho2 = Lerp(peak, SpiralEndRho, Smooth((s - growEnd) / (1f - growEnd)));
            }
            // Every spiral winds 270° in total, whatever its peak.
            float theta = startAngle + 1.5f * (float)Math.PI * s;
            return DomePoint(theta, rho2, heightScale);
        }

        /// <summary>出現の高さ拡大（0.35 → 1）。</summary>
        public static float HeightScale(float elapsed)
        {
            // Goes from 0.35 at 0 s to 1 at 0.45 s; at 0.225 s the ease gives 0.75, so the scale
            // is 0.35 + 0.65 × 0.75 ≈ 0.84.
            return Lerp(RiseStartHeight, 1f, EaseOut(elapsed / AppearSeconds));
        }

        /// <summary>出現の描かれる進み（0 → 1.1）。</summary>
        public static float DrawOn(float elapsed)
        {
            // The target goes past 1 by one `HeadFade` width, so that at the end (1.1 − 1)/0.1 = 1
            // and even the last vertex is fully shown.
            return EaseOut(elapsed / AppearSeconds) * 1.1f;
        }

        /// <summary>線 line の頂点 s のアルファ。`elapsed` はヴェール全体の経過時刻。</summary>
        public static float LineAlpha(int line, float s, float elapsed)
        {
            // Vertices within 15% of either end fade toward 0; s = 0.075 gives 0.5.
            float taper = Clamp01(Math.Min(s, 1f - s) / TaperFraction);
            float head = Clamp01((DrawOn(elapsed) - s) / HeadFade);

            // 継続の脈動: 線に沿って流れる輝き
            float offset = line * 1.7f;
            // The wave has 1.6 cycles along the line and moves along it with a 1.4 s period; each
            // line is shifted by 1.7 rad so the lines don't pulse together.
            float phase = 0.5f * (1f + (float)Math.Sin(2f * Math.PI * (s * TravelFrequency - elapsed / TravelPeriodSeconds) + offset));
            float travel = Lerp(TravelMin, 1f, phase);

            return taper * head * travel * Breath(elapsed);
        }

        /// <summary>ヴェール全体の呼吸の伸縮。</summary>
        public static float Breath(float elapsed)
        {
            // Swings between 0.85 and 1 over 2.4 s.
            return Lerp(BreathMin, 1f, 0.5f * (1f + (float)Math.Sin(2f * Math.PI * elapsed / BreathPeriodSeconds)));
        }

        /// <summary>足元のリングのアルファ（距離 d）。描き進みより手前だけ出し、継続で呼吸する。</summary>
        public static float FootRingAlpha(float d, float elapsed)
        {
            // The drawn front goes from 0 to 1.1 in 0.12 s with a 0.1 soft edge, so every `d` up
            // to 1 is fully shown once the draw is done.
            float mask = Clamp01((Clamp01(elapsed / RingDrawSeconds) * 1.1f - d) / 0.1f);
            // Dividing by 0.5 turns the 0.43–0.5 swing into a factor of 0.86–1.
            float breath = Lerp(0.43f, 0.5f, 0.5f * (1f + (float)Math.Sin(2f * Math.PI * elapsed / BreathPeriodSeconds))) / 0.5f;
            return mask * breath;
        }

        /// <summary>足元のリングの拡大率（展開直後に 1.5 から 1 へ縮む脈）。</summary>
        public static float FootRingGlow(float elapsed)
        {
            // Linear, reaching 1 at 0.2 s and staying there.
            return Lerp(RingFlashScale, 1f, Clamp01(elapsed / RingFlashSeconds));
        }

        /// <summary>リングの消え（1 → 0、0.35 秒）。</summary>
        public static float RingEndFade(float sinceExpiry)
        {
            return 1f - Clamp01(sinceExpiry / RingEndSeconds);
        }

        // ── 宙を漂う星の数式 ──

        /// <summary>星 i が乗る線。</summary>
        public static int SparkleLine(int i) => i % LineCount;

        /// <summary>星 i の大きさ（セル）。</summary>
        public static float SparkleSize(int i) => Lerp(SparkleMinCells, SparkleMaxCells, (i * 37) % SparkleCount / (float)(SparkleCount - 1));

        /// <summary>星 i の明滅の周期（秒）。</summary>
        public static float SparklePeriod(int i) => Lerp(0.8f, 1.6f, (i * 53) % SparkleCount / (float)(SparkleCount - 1));

        /// <summary>星 i の径路上の位置。</summary>
        public static float SparkleS(int i, float elapsed)
        {
            // Sparkles 8 and 9 get an extra 0.2 from the integer division, which moves them apart
            // from 0 and 1 on the same lines; the phase goes up 0.04 per second and wraps every 25
            // s.
            float phase = (i * 0.137f + 0.2f * (i / LineCount) + elapsed * 0.04f) % 1f;
            // 0.1 から 0.9
            return 0.1f + HitHeightCells * phase;
        }

        /// <summary>
        /// 星 i のアルファ（出現と明滅）。
        /// </summary>
        public static float SparkleAlpha(int i, float elapsed)
        {
            // Sparkle appearances are staggered by 0.04 s, and each fades in over 0.1 s.
            float start = 0.05f + i * 0.04f;
            float appear = Clamp01((elapsed - start) / 0.1f);
            float twinkle = 0.5f * (1f + (float)Math.Sin(2d * Math.PI * (elapsed / SparklePeriod(i) + i * 0.31f)));
            return SparkStartCells * appear * twinkle;
        }

        /// <summary>命中点（高さ `HitHeightCells` のヴェール表面の点）。</summary>
        public static (float X, float Y, float Z) HitPoint(float angle) => DomePoint(angle, RhoAtHeightFraction(HitHeightCells / DomeHeight));

        /// <summary>火花のアルファ</summary>
        public static float SparkAlpha(float since)
            => since is < 0 or >= SparkSeconds ? 0 : 1 - (since / SparkSeconds);

        /// <summary>火花の大きさ（セル）= 約 0.15 秒拡大</summary>
        public static float SparkSize(float since) => Lerp(SparkStartCells, SparkEndCells, EaseOut(since / SparkGrowSeconds));

        /// <summary>破片のアルファ</summary>
        public static float ShardAlpha(float since)
            => since is < 0 or >= ShardSeconds ? 0 : SparkStartCells * (1 - since / ShardSeconds);

        /// <summary>破片の広がり（セル）</summary>
        public static float ShardTravel(float since) => ShardTravelCells * EaseOut(since / ShardSeconds);

        /// <summary>破片の角度</summary>
        public static float ShardAngle(int i) => Lerp(-0.9f, 0.9f, i / (float)(ShardCount - 1));

        /// <summary>
        /// 光の筋の点 u（0〜1）。`uBend` までは境界から内側へ戻る直線、その先は立ち上がりながら外へ伸びる。
        /// </summary>
        public static (float X, float Y, float Z) ArcPoint(float u)
        {
            u = Clamp01(u);
            // 0.6 / 2.2 ≈ 0.273 of the path is the lead-in from (0.6, 0, 0) to the origin. After
            // that the arc reaches (0.5, ≈1.31, ≈0.92) at u = 1, bending in X along a quadratic.
            float uBend = ArcLeadCells / (ArcLeadCells + ArcLengthCells);
            if (u < uBend)
            {
                return (ArcLeadCells * (1f - u / uBend), 0f, 0f);
            }
            var exitAngle = ArcClimbDeg * (float)Math.PI / 180f;
            var t = (u - uBend) / (1f - uBend);
            return (ArcBendCells * t * t,
                    ArcLengthCells * (float)Math.Cos(exitAngle) * t,
                    ArcLengthCells * (float)Math.Sin(exitAngle) * t);
        }

        /// <summary>筋の点 s のアルファ（頭が伸び、尾が追う）。</summary>
        public static float ArcAlpha(float s, float since)
        {
            // Both the head and the tail run to 1.12 so the 0.12 soft edge can clear the ends. The
            // head lights s = 1 fully at 0.18 s; before 0.1 s the tail sits at −0.12 so s = 0 is
            // fully lit; at 0.5 s the tail reaches 1.0 and the whole arc has gone.
            float head = Clamp01(since / ArcHeadSeconds) * 1.12f;
            float tail = Clamp01((since - ArcTailStartSeconds) / (ArcSeconds - ArcTailStartSeconds)) * 1.12f - ArcSoft;
            return Clamp01((head - s) / ArcSoft) * Clamp01((s - tail) / ArcSoft);
        }

        /// <summary>命中点周辺の明るさの倍率。</summary>
        public static float Brighten(float distCells, float since)
        {
            // Up to 2.2× at the hit point right at impact, falling off linearly to no change at
            // 1.2 cells or after 0.3 s.
            return 1f + BrightenGain * Math.Max(0f, 1f - distCells / BrightenRadiusCells) * Math.Max(0f, 1f - since / BrightenSeconds);
        }

        // ── フェーズ〈削れる〉 ──
        /// <summary>
        /// 経過秒から削れの進み（0 → 1）。0.7 秒で削れきる。
        /// </summary>
        public static float UnravelProgress(float seconds) => Clamp01(seconds / 0.7f);

        /// <summary>削れの進み u でのアルファ: 1 − u²</summary>
        public static float UnravelAlpha(float u) { u = Clamp01(u); return 1f - (u * u); }

        /// <summary>
        /// 線 line の区分の数（3 か 4）。
        /// </summary>
        public static int PieceCount(int line) => 3 + (line % 2);

        /// <summary>
        /// 線 line の頂点 s で、削れの進み u に応じて区分の境界に隙を開けるマスク。
        /// </summary>
        public static float UnravelMask(int line, float s, float u)
        {
            // Before unravelling starts, the line stays whole.
            if (u <= 0f) { return 1f; }
            var pieces = PieceCount(line);
            var local = (s * pieces) - (float)Math.Floor(s * pieces);
            var distance = (float)Math.Min(local, 1f - local);    // 区分の境界（ギャップの中心）までの距離
            var gap = 0.3f * Clamp01(u);                          // 0 → 最大の隙
            return Lerp(1f, Clamp01((distance - gap) / 0.08f), Clamp01(u / 0.15f));
        }

        /// <summary>
        /// 削れた部分の広がりと上昇量（セル）。区分ごとに振る。
        /// </summary>
        public static (float Out, float Up) UnravelDrift(int line, float s, float u)
        {
            var pieces = PieceCount(line);
            // The clamp keeps s = 1 in the last piece instead of a piece that doesn't exist.
            var piece = Math.Min(pieces - 1, (int)Math.Floor(Clamp01(s) * pieces));
            var phase = 0.7f + (0.6f * (((line * 7) + (piece * 3)) % 5 / 4f));     // 0.7〜1.3
            return (UnravelOutCells * phase * Clamp01(u), UnravelUpCells * phase * Clamp01(u));
        }

        // ── 淡い風の帯 ──
        /// <summary>帯 i の出始めの遅れ（秒）</summary>
        public static float WispDelay(int i) => WispSpawnWindow * i / (WispCount - 1);

        /// <summary>帯 i の進み（0 → 1）</summary>
        public static float WispFlight(int i, float seconds) => EaseOut((seconds - WispDelay(i)) / WispSeconds);

        /// <summary>帯 i のアルファ</summary>
        public static float WispAlpha(int i, float seconds)
        {
            float since = seconds - WispDelay(i);
            // Zero before the delay and from 0.6 s after it; in between it falls linearly to 0 at
            // the end.
            if (since is < 0 or >= WispSeconds)
            {
                return 0;
            }
            return Clamp01(since / ArcCoreHalf) * (1 - since / WispSeconds);
        }

        /// <summary>
        /// オフセットがカメラの向きに対して手前側にあるとき true。
        /// </summary>
        public static bool IsFront(float offX, float offY, float camDirX, float camDirY) => (offX * camDirX) + (offY * camDirY) > 0;

        /// <summary>
        /// 生きているセル群の外周の辺（北・東・南・西の順）。
        /// </summary>
        public static List<Edge> OuterEdges(IReadOnlyCollection<Cell> liveCells)
        {
            var outer = new List<Edge>();
            // Each set side flag on a boundary cell becomes its own edge, so one cell can add up
            // to four edges.
            foreach (var (cell, edge) in CellBoundaryBuilder.BuildBoundaries(liveCells))
            {
                foreach (var side in Sides)
                {
                    if ((edge & side) != 0)
                    {
                        outer.Add(new Edge(cell, side));
                    }
                }
            }
            return outer;
        }

        /// <summary>
        /// 目標セルの中心から攻撃者の方へ進み、セル群を出る直前の点と、そこに最も近い外周の辺の番号。
        /// </summary>
        public static (float X, float Y, int Index) BoundaryCrossing(IReadOnlyCollection<Cell> liveCells, IReadOnlyList<Edge> outerEdges, Cell targetCell, float attackerX, float attackerY)
        {
            // A `HashSet` passed in is used as is; any other collection is copied so the lookups
            // in the loop are fast.
            var set = liveCells as HashSet<Cell> ?? new HashSet<Cell>(liveCells);
            var cellX = targetCell.X + 0.5f;
            var cellY = targetCell.Y + 0.5f;
            var (dirX, dirY) = BarrierDomePhases.FlashDirection(cellX, cellY, attackerX, attackerY);
            var x = cellX;
            var y = cellY;
            // Stops just before the next step would land in a cell outside the set, so the point
            // returned is the last one still inside. The loop is capped at 200 steps.
            for (var step = 0; step < 200; step += 1)
            {
                var nx = x + (dirX * ArcCoreHalf);
                var ny = y + (dirY * ArcCoreHalf);
                if (!set.Contains(new Cell((int)Math.Floor(nx), (int)Math.Floor(ny))))
                {
                    break;                          // 外へ出た＝境界を越えた
                }
                x = nx;
                y = ny;
            }
            var best = -1;
            var bestDist = float.MaxValue;
            // Compares squared distances to edge midpoints; on a tie the earlier index wins, and
            // an empty edge list returns −1.
            for (var index = 0; index < outerEdges.Count; index += 1)
            {
                var (mx, my) = outerEdges[index].Midpoint;
                var d = ((mx - x) * (mx - x)) + ((my - y) * (my - y));
                if (d < bestDist)
                {
                    bestDist = d;
                    best = index;
                }
            }
            return (x, y, best);
        }

        // ── 補助 ──
        private static float Smooth(float t) => 0.5f - (0.5f * (float)Math.Cos(Math.PI * Clamp01(t)));
        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
        private static float Lerp(float a, float b, float t) => a + ((b - a) * t);

        /// <summary>
        /// 外周の辺を調べる順（`OuterEdges` の並び）
        /// </summary>
        private static readonly CellBoundaryBuilder.Edges[] Sides = { CellBoundaryBuilder.Edges.North, CellBoundaryBuilder.Edges.East, CellBoundaryBuilder.Edges.South, CellBoundaryBuilder.Edges.West };

        /// <summary>外周の 1 辺。</summary>
        public readonly struct Edge
        {
            public readonly Cell Cell;
            public readonly CellBoundaryBuilder.Edges Side;   // 北・東・南・西のいずれか
            public Edge(Cell cell, CellBoundaryBuilder.Edges side)
            {
                Cell = cell;
                Side = side;
            }

            /// <summary>辺の中点（セル座標）。</summary>
            public (float X, float Y) Midpoint
            {
                get
                {
                    // North is at Y + 1, so cell Y grows northward; any side that isn't North,
                    // South or East is treated as West.
                    switch (Side)
                    {
                        case CellBoundaryBuilder.Edges.North:
                            return (Cell.X + 0.5f, Cell.Y + 1f);
                        case CellBoundaryBuilder.Edges.South:
                            return (Cell.X + 0.5f, Cell.Y);
                        case CellBoundaryBuilder.Edges.East:
                            return (Cell.X + 1f, Cell.Y + 0.5f);
                        default:
                            return (Cell.X, Cell.Y + 0.5f);
                    }
                }
            }

            /// <summary>北辺／南辺は横に伸びる。</summary>
            public bool RunsAlongX => Side == CellBoundaryBuilder.Edges.North || Side == CellBoundaryBuilder.Edges.South;
        }
    }
}
