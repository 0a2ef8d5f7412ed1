using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra
{
    /// <summary>
    /// The frame inside the reticle, drawn as a mesh rather than as rotated images.
    /// </summary>
    internal sealed class GcoReticleFrame : MaskableGraphic
    {
        internal Texture Profile;
        internal bool Square;
        internal float Middle;
        internal float HalfWidth;

        /// <summary>
        /// Falls back to the built-in white texture, though nothing is drawn without a Profile.
        /// </summary>
        public override Texture mainTexture => Profile != null ? Profile : s_WhiteTexture;

        /// <summary>
        /// Fills the band between Middle-HalfWidth and Middle+HalfWidth: four quads forming a
        /// square frame, or a ring. The profile texture runs across the band's width, so the inner
        /// edge samples it where the band starts once clamped at the centre.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var outer = Middle + HalfWidth;
            // No profile, no width, or a band lying wholly at or inside the centre produces an
            // empty mesh.
            if (Profile == null || HalfWidth <= 0f || outer <= 0f)
            {
                return;
            }
            // The inner edge is clamped at the centre, so a band that crosses it does not fold
            // back on itself.
            var inner = Mathf.Max(0f, Middle - HalfWidth);
            // The U value at the clamped inner edge. For Middle 2 and HalfWidth 4, the band is
            // -2..6, inner is 0, and innerProfile is 2/8 = 0.25.
            var innerProfile = (inner - (Middle - HalfWidth)) / (2f * HalfWidth);
            var tint = (Color32)color;

            if (Square)
            {
                for (var ray = 0; ray < 4; ray++)
                {
                    // Each side is a trapezoid from forward-across to forward+across. Its corners
                    // lie on the diagonals, so neighbouring sides meet edge to edge.
                    var angle = ray * Mathf.PI * 0.5f;
                    var forward = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    var across = new Vector2(-forward.y, forward.x);
                    var first = vh.currentVertCount;
                    vh.AddVert((forward - across) * inner, tint, new Vector2(innerProfile, .5f));
                    vh.AddVert((forward - across) * outer, tint, new Vector2(1f, .5f));
                    vh.AddVert((forward + across) * outer, tint, new Vector2(1f, .5f));
                    vh.AddVert((forward + across) * inner, tint, new Vector2(innerProfile, .5f));
                    vh.AddTriangle(first, first + 1, first + 2);
                    vh.AddTriangle(first, first + 2, first + 3);
                }
                return;
            }

            // About one segment per six units of the outer edge, between 24 and 128.
            var steps = Mathf.Clamp(Mathf.CeilToInt(outer * Mathf.PI * 2f / 6f), 24, 128);
            // steps+1 vertex pairs. The last pair repeats the first so the ring closes.
            for (var step = 0; step <= steps; step++)
            {
                var angle = step * Mathf.PI * 2f / steps;
                var along = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                vh.AddVert(along * inner, tint, new Vector2(innerProfile, .5f));
                vh.AddVert(along * outer, tint, new Vector2(1f, .5f));
                if (step > 0)
                {
                    // Indices assume the mesh holds only this ring, which vh.Clear above ensures.
                    // v-2 and v-1 are the previous pair.
                    var v = step * 2;
                    vh.AddTriangle(v - 2, v - 1, v + 1);
                    vh.AddTriangle(v - 2, v + 1, v);
                }
            }
        }
    }
}
