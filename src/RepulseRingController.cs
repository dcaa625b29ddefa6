/*
 * Moves each registered effect object in a straight line from its start to its end over one
 * duration. It does nothing until Begin is called, and it destroys its own GameObject at the end.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SpecialAttackPlugin
{
    internal sealed class RepulseRingController : MonoBehaviour
    {
        private struct PointAnim
        {
            internal GameObject Go;
            internal Vector3 Start;
            internal Vector3 End;
        }

        private float _duration;
        private float _startTime;
        private bool _started;

        private readonly List<PointAnim> _points = new();

        internal void AddPoint(GameObject go, Vector3 start, Vector3 end)
        {
            _points.Add(new PointAnim { Go = go, Start = start, End = end });
        }

        internal void Begin(float duration)
        {
            // The same 0.05 s floor as the caller keeps the division in Update away from zero.
            _duration = Mathf.Max(0.05f, duration);
            _startTime = Time.time;
            _started = true;
            enabled = true;
        }

        private void Update()
        {
            if (!_started) return;
            float t = Mathf.Clamp01((Time.time - _startTime) / _duration);

            for (int i = 0; i < _points.Count; i++)
            {
                var p = _points[i];
                // Effects destroyed on their own are skipped.
                if (p.Go == null) continue;
                p.Go.transform.position = Vector3.Lerp(p.Start, p.End, t);
            }

            // This ends the animation; the effect objects were created without a parent, so
            // destroying the holder does not remove them.
            if (t >= 1f) Destroy(gameObject);
        }
    }
}
