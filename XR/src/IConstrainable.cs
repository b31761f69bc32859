/*
 * Exposes an object's transform together with the constraints that apply to it.
 */
using UnityEngine;

public interface IConstrainable
{
    TransformConstraints Constraints { get; }

    Transform Transform { get; }
}
