/*
 * Turns a hand's per-frame positions into punch events. Step measures the hand's velocity with the
 * head's own motion subtracted, keeps a peak speed and direction that decay over time, and once
 * the peak reaches the configured speed sweeps a sphere along that direction to find static
 * colliders. A hit then has to pass checks on fist curl, holding and angle before a Punch is
 * returned; each failure explains itself through rejected. Position history, peak and cooldown
 * persist between calls, and Reset makes the next call only record positions.
 */
using BoneLib;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;

namespace Bonecraft;

/// <summary>
/// Tracks one hand's motion relative to the head and reports a punch when the peak of that motion
/// sweeps into static geometry with a closed fist, close enough to head-on.
/// </summary>
internal sealed class PunchDetector
{
    /// <summary>
    /// The peak halves every 0.08 s: at dt = 0.016 it is multiplied by 0.5^0.2, about 0.87, per
    /// frame.
    /// </summary>
    private const float PeakHalfLife = 0.08f;
    /// <summary>
    /// Minimum dot of the swing direction with the inward surface normal; 0.4 allows about 66
    /// degrees off head-on.
    /// </summary>
    private const float MinHeadOn = 0.4f;
    /// <summary>Rewind the probe behind the hand, so a contact the fist is already inside counts.</summary>
    private const float Back = 0.3f;

    public readonly string Hand;
    private Vector3 lastHand, lastHead;
    private bool primed;
    private float peakSpeed;
    private Vector3 peakDir;
    private float cooldown;

    public PunchDetector(string hand) => Hand = hand;

    public void Reset()
    {
        primed = false;
        peakSpeed = 0;
        cooldown = 0;
    }

    /// <summary>Feeds one frame; true when a punch lands, otherwise the reason it didn't, if any.</summary>
    public bool Step(Vector3 handPos, Vector3 headPos, float dt, bool holding, float curl, out Punch punch, out string rejected)
    {
        punch = default;
        rejected = null;
        // The first frame after Reset, or a frame with no elapsed time, only records positions, so
        // no velocity is divided by zero.
        if (!primed || dt <= 0)
        {
            lastHand = handPos;
            lastHead = headPos;
            primed = true;
            return false;
        }
        // Subtracting the head's displacement keeps the body's own movement from counting as hand
        // speed.
        var relative = (handPos - lastHand - (headPos - lastHead)) / dt;
        lastHand = handPos;
        lastHead = headPos;
        cooldown -= dt;
        peakSpeed *= Mathf.Pow(0.5f, dt / PeakHalfLife);
        if (relative.magnitude > peakSpeed)
        {
            peakSpeed = relative.magnitude;
            peakDir = relative / relative.magnitude;
        }

        var s = BonecraftMod.Settings;
        // Swings that are too slow, or come during cooldown, return with no reason.
        if (cooldown > 0 || peakSpeed < s.MinPunchSpeed.Value) return false;

        // The sweep starts Back behind the hand along the peak direction and runs Back + Reach,
        // across all layers, ignoring triggers.
        var hits = Physics.SphereCastAll(handPos - peakDir * Back, s.FistRadius.Value, peakDir,
            Back + s.Reach.Value, ~0, QueryTriggerInteraction.Ignore);
        var best = false;
        var bestHit = default(RaycastHit);
        string nearest = null;
        foreach (var hit in hits)
        {
            var c = hit.collider;
            // Colliders with a rigidbody are skipped silently, leaving only static geometry.
            if (c == null || c.attachedRigidbody != null) continue;
            if (hit.distance <= 0)
            {
                // Only the first rejection reason is kept.
                nearest ??= "already inside " + c.gameObject.name;
                continue;
            }
            if (s.RequireMeshCollider.Value && c.TryCast<MeshCollider>() == null)
            {
                nearest ??= c.gameObject.name + " isn't a MeshCollider";
                continue;
            }
            if (!best || hit.distance < bestHit.distance)
            {
                bestHit = hit;
                best = true;
            }
        }
        if (!best)
        {
            if (nearest != null)
                rejected = $"{peakSpeed:0.0} m/s, {hits.Length} hit(s), none usable: {nearest}";
            return false;
        }

        var obj = bestHit.collider.gameObject.name;
        if (curl < s.FistCurl.Value)
        {
            rejected = $"hand not closed into a fist (curl {curl:0.00}, a fist is {s.FistCurl.Value:0.00}+), at {obj}";
            // Clearing the peak stops an open-handed swing from landing once the hand closes; the
            // holding and angle checks keep it.
            peakSpeed = 0;
            return false;
        }
        if (holding)
        {
            rejected = "hand is holding something (IgnoreWhileHolding), at " + obj;
            return false;
        }
        var head = Vector3.Dot(peakDir, -bestHit.normal);
        if (head < MinHeadOn)
        {
            rejected = $"{obj} hit at a glancing angle ({head:0.00} < {MinHeadOn})";
            return false;
        }

        // Speed is scaled by how head-on the hit is: 5 m/s at 0.8 gives 4.
        punch = new Punch
        {
            Hand = Hand,
            Point = bestHit.point,
            Normal = bestHit.normal,
            Speed = peakSpeed * head,
            ObjectName = obj,
            Collider = bestHit.collider,
        };
        peakSpeed = 0;
        cooldown = s.Cooldown.Value;
        return true;
    }
}
