using System;

namespace ZendeTra
{
    /// <summary>
    /// The zone above the vanilla status strip: one square icon over a fixed-width bar per damaging
    /// status effect actually in play, stacking upward as they appear and fall back as they drain.
    /// </summary>
    internal static class StatusMeterHudLayout
    {
        public const float BarWidth = 120f;
        public const float BarHeight = 6f;
        public const float FrameThickness = 2f;
        public const float IconToCrosshair = .8f;
        public const float IconOverlap = 3f;
        public const float LeadingEdgeWidth = 2f;
        public const float RowGap = 5f;
        public const float RegionGap = 6f;

        public const int Rows = 4;
        public const float MinimumScale = .5f;
        public const float RiseRate = 15f;
        public const float SnapDistance = .25f;
        public const float WidthEpsilon = .2f;

        // Sizes for the meters drawn over a health band.
        public const float OverlayIconSize = 14f;
        public const float OverlayRowGap = 3f;
        public const float OverlayGap = 3f;

        /// <summary>
        /// A row is at least the bar height plus 4 units tall, so a small icon still leaves room
        /// for the bar.
        /// </summary>
        public static float RowHeight(float iconSize) => Math.Max(iconSize, BarHeight + 4f);

        public static void PlaceRows(float top, float bottom, float rowHeight,
            out float firstCentre, out float step, out float scale)
        {
            // Lays out Rows rows with RegionGap kept clear at both ends.
            var available = top - bottom - 2f * RegionGap;
            var natural = Rows * rowHeight + (Rows - 1) * RowGap;
            scale = 1f;
            if (available >= natural)
            {
                // For top 100, bottom 0 and row height 14, there are 88 units available against 71
                // needed, so the step is 19.
                step = rowHeight + RowGap;
            }
            else if (available >= Rows * rowHeight)
            {
                // Row gaps shrink first. With 60 units available, the 56 units of rows fit and the
                // step is 14 + 4/3.
                step = rowHeight + (available - Rows * rowHeight) / (Rows - 1);
            }
            else
            {
                // Then rows scale. With 40 units available, scale is 40/56. Zero or negative space
                // gives scale 0.
                scale = available > 0f ? available / (Rows * rowHeight) : 0f;
                step = rowHeight * scale;
            }
            firstCentre = bottom + RegionGap + rowHeight * scale * .5f;
        }

        public static float Approach(float shown, float target, float deltaTime)
        {
            // Only a rise is eased. A fall, NaN, or a gap within SnapDistance jumps straight to
            // the target.
            if (!(target > shown) || target - shown <= SnapDistance)
            {
                return target;
            }
            // Frame-rate independent easing. At dt = 1/60, it closes 1 - e^-0.25 ≈ 22% of the gap.
            var next = shown + (target - shown) * (1f - (float)Math.Exp(-RiseRate * Math.Max(0f, deltaTime)));
            return target - next <= SnapDistance ? target : next;
        }

        /// <summary>
        /// The share of the timer still left, from 0 to 1.
        /// </summary>
        public static float RemainingFraction(float remaining, float total)
        {
            // A NaN or non-positive value reads as empty.
            if (!(total > 0f) || !(remaining > 0f))
            {
                return 0f;
            }
            return Math.Min(1f, remaining / total);
        }

        /// <summary>
        /// Takes a percentage clamped to 0..100. A value of 50 gives 60 units.
        /// </summary>
        public static float FillWidth(float value) => BarWidth * Math.Max(0f, Math.Min(100f, value)) / 100f;

        /// <summary>
        /// The biggest uniform scale at which a meter's bar still fits one health band's width and
        /// height. 0 when there is no such band.
        /// </summary>
        public static float OverlayScale(float healthWidth, float healthHeight)
        {
            if (!(healthWidth > 0f) || !(healthHeight > 0f))
            {
                return 0f;
            }
            // For a health band 60 wide and 6 high, the scale is min(0.5, 1) = 0.5.
            return Math.Min(healthWidth / BarWidth, healthHeight / BarHeight);
        }

        /// <summary>
        /// The height of one meter band's centre above the bar. <paramref name="row"/> counts from
        /// 0 at the bar.
        /// </summary>
        public static float OverlayRowCentre(int row, float rowHeight)
            => OverlayGap + rowHeight * .5f + row * (rowHeight + OverlayRowGap);

        /// <summary>
        /// How far the health group's own background has to climb for rows 0..<paramref name="highestRow"/>
        /// to end up inside it; 0 when no meter is visible.
        /// </summary>
        public static float OverlayLift(int highestRow, float rowHeight)
            => highestRow < 0 ? 0f : OverlayGap + (highestRow + 1) * rowHeight + highestRow * OverlayRowGap;

        /// <summary>
        /// Where a meter's fill edge sits along the group's own bar: its value against MaxHealth
        /// times the stagger factor, clamped to 0..1. -1 when there is no ceiling to compare
        /// against; an infinite ceiling reads as no progress at all.
        /// </summary>
        public static float StaggerFraction(float meter, float maxHealth, float factor)
        {
            if (!(factor > 0f) || !(maxHealth > 0f) || float.IsNaN(meter))
            {
                return -1f;
            }
            var ceiling = maxHealth * factor;
            // The product can overflow to infinity for very large inputs. That case reads as 0
            // rather than dividing by it.
            return float.IsInfinity(ceiling) ? 0f : Math.Max(0f, Math.Min(1f, meter / ceiling));
        }
    }
}
