using System;
using UnityEngine;
using UnityEngine.UI;

namespace PeldeBex.Rista
{
    // Draws one line as a quad per segment, in the layer's content units (metres: world x across,
    // world z up). Each quad runs half a width past both its points, so the corners of a bent
    // line show no gaps.
    internal sealed class StrokeGraphic : MaskableGraphic
    {
        public long Id;

        private float[] _xs = new float[0], _zs = new float[0];
        private int _n;
        private float _half = 1f;

        // Copies the points: the layer reuses its buffers for the next line.
        public void Set(float[] xs, float[] zs, int n, Color colour, float halfWidth)
        {
            if (_xs.Length < n) { _xs = new float[n]; _zs = new float[n]; }
            Array.Copy(xs, _xs, n);
            Array.Copy(zs, _zs, n);
            _n = n;
            _half = halfWidth;
            color = colour;
            SetVerticesDirty();
        }

        public void SetHalfWidth(float halfWidth)
        {
            if (halfWidth == _half) return;
            _half = halfWidth;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Color32 c = color;
            for (int i = 0; i + 1 < _n; i++)
            {
                float dx = _xs[i + 1] - _xs[i], dz = _zs[i + 1] - _zs[i];
                float len = (float)Math.Sqrt(dx * dx + dz * dz);
                // A segment of no length has no direction to give it width.
                if (len <= 0f) continue;
                // Along the segment (ux, uz) and across it (-uz, ux), each half a width long.
                float ux = dx / len * _half, uz = dz / len * _half;
                float ax = _xs[i] - ux, az = _zs[i] - uz, bx = _xs[i + 1] + ux, bz = _zs[i + 1] + uz;
                int v = vh.currentVertCount;
                vh.AddVert(new Vector3(ax - uz, az + ux, 0f), c, default(Vector4));
                vh.AddVert(new Vector3(bx - uz, bz + ux, 0f), c, default(Vector4));
                vh.AddVert(new Vector3(bx + uz, bz - ux, 0f), c, default(Vector4));
                vh.AddVert(new Vector3(ax + uz, az - ux, 0f), c, default(Vector4));
                vh.AddTriangle(v, v + 1, v + 2);
                vh.AddTriangle(v + 2, v + 3, v);
            }
        }
    }
}
