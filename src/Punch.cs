using UnityEngine;

namespace Bonecraft;

/// <summary>A punch that landed: which hand, where and how fast, and what it struck.</summary>
internal struct Punch
{
    public string Hand;
    public Vector3 Point;
    public Vector3 Normal;
    /// <summary>The swing's speed (m/s) scaled by how head-on it struck.</summary>
    public float Speed;
    public string ObjectName;
    public Collider Collider;
}
