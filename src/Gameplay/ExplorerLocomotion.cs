/*
 * Every late update measures how far the object moved on the XZ plane, turns that into speed, and
 * sets the Animator integer Motion to 1 above 0.04 units per second or 0 otherwise. Awake disables
 * root motion and enables driving only when the controller declares an int parameter named Motion.
 */
using UnityEngine;

namespace HotUpdate.Gameplay
{
    /// <summary>Drives the animator's Motion parameter from horizontal movement speed.</summary>
    public sealed class ExplorerLocomotion : MonoBehaviour
    {
        private Animator _animator;
        private bool _hasMotion;
        private Vector3 _last;

        private void Awake()
        {
            _animator = GetComponentInChildren<Animator>();
            if (_animator != null)
            {
                _animator.applyRootMotion = false;
                foreach (var parameter in _animator.parameters)
                    if (parameter.name == "Motion" && parameter.type == AnimatorControllerParameterType.Int) _hasMotion = true;
            }
            _last = transform.position;
        }

        private void LateUpdate()
        {
            if (_animator == null || !_hasMotion) return;
            var delta = transform.position - _last;
            _last = transform.position;
            // The deltaTime floor prevents division by zero. Vertical movement is ignored, so
            // falling alone does not count as walking.
            float speed = new Vector2(delta.x, delta.z).magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
            _animator.SetInteger("Motion", speed > 0.04f ? 1 : 0);
        }
    }
}
