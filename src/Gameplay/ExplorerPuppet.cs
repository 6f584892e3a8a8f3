/*
 * Animates optional children LegL, LegR and Body from horizontal speed measured each late update.
 * Above 0.05 units per second, the legs swing in opposite directions by up to 32° and the body
 * bobs up by at most 0.05. Otherwise the legs rest and the body sways ±0.015 at a slower rate.
 * Missing children are skipped.
 */
using UnityEngine;

namespace HotUpdate.Gameplay
{
    /// <summary>Procedural leg swing and body bob driven by horizontal movement.</summary>
    public sealed class ExplorerPuppet : MonoBehaviour
    {
        private Transform _legL, _legR, _body;
        private Vector3 _last, _bodyRest;

        private void Awake()
        {
            _legL = transform.Find("LegL");
            _legR = transform.Find("LegR");
            _body = transform.Find("Body");
            // The rest position is captured once so the bob is applied as an offset rather than
            // building up.
            if (_body != null) _bodyRest = _body.localPosition;
            _last = transform.position;
        }

        private void LateUpdate()
        {
            var delta = transform.position - _last;
            _last = transform.position;
            float speed = new Vector2(delta.x, delta.z).magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
            bool moving = speed > 0.05f;
            // The phase comes from the clock, not from distance travelled, so the swing rate is
            // the same at any speed above the threshold.
            float swing = moving ? Mathf.Sin(Time.time * 8f) * 32f : 0f;
            if (_legL != null) _legL.localRotation = Quaternion.Euler(swing, 0f, 0f);
            if (_legR != null) _legR.localRotation = Quaternion.Euler(-swing, 0f, 0f);
            if (_body != null) _body.localPosition = _bodyRest + Vector3.up * (moving
                ? Mathf.Abs(Mathf.Sin(Time.time * 8f)) * 0.05f
                : Mathf.Sin(Time.time * 2f) * 0.015f);
        }
    }
}
