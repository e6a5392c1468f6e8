using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using N = System.Numerics;

namespace Bonecraft;

// Held weapons, thrown or falling props and gunshots, each turned into a hit on the ground: a melee blow from what
// is in a hand, an impact from any other body that strikes the ground hard enough, and a trace for every pellet a
// gun fires.
internal sealed class Weapons
{
    /// <summary>
    /// Set by the constructor, so it refers to the most recently built instance.
    /// </summary>
    public static Weapons? Instance;

    private readonly Digger digger;
    private readonly MelonLogger.Instance log;
    /// <summary>
    /// Keyed by the native pointer of the body, so one weapon keeps one entry however often it is
    /// picked up.
    /// </summary>
    private readonly Dictionary<nint, Held> held = new();
    private readonly Dictionary<nint, float> nextImpact = new();
    private readonly System.Random random = new();
    private float nextRelayScan;

    private sealed class Held
    {
        public Rigidbody? Body;
        public bool Bladed, HeldNow;
        public float LastHeld, NextHit;
    }

    public Weapons(Digger digger, MelonLogger.Instance log)
    {
        this.digger = digger;
        this.log = log;
        Instance = this;
        Hooking.OnPostFireGun += Fired;
    }

    public void Reset()
    {
        held.Clear();
        nextImpact.Clear();
        nextRelayScan = 0f;
    }

    // ---- what the player is swinging

    public void FixedUpdate()
    {
        // Cleared every step and set again by Track only for what is still in a hand; a dropped
        // weapon keeps its LastHeld time.
        foreach (var h in held.Values) h.HeldNow = false;
        Track(Player.LeftHand);
        Track(Player.RightHand);
        // The scene is scanned for new bodies once every two seconds, not every physics step.
        if (Time.time >= nextRelayScan) { nextRelayScan = Time.time + 2f; RelayNearby(); }
    }

    private void Track(Hand? hand)
    {
        if (hand == null) return;
        var obj = Player.GetObjectInHand(hand);
        var body = obj == null ? null : obj.GetComponentInParent<Rigidbody>();
        if (body == null) return;
        if (!held.TryGetValue(body.Pointer, out var h))
        {
            // The relay is added only when the body has none yet, so no body gets a second one.
            if (body.GetComponent<HitRelay>() == null) body.gameObject.AddComponent<HitRelay>();
            held[body.Pointer] = h = new Held { Body = body, Bladed = HasBlade(body) };
            log.Msg($"holding {body.gameObject.name} ({(h.Bladed ? "bladed" : "blunt")}, {body.mass:0.0} kg)");
        }
        h.HeldNow = true;
        h.LastHeld = Time.time;
    }

    // An axe is graded from its blade. A plank of wood carries none, and falls and swings like the plank it is.
    private static bool HasBlade(Rigidbody rb)
    {
        foreach (var s in rb.GetComponentsInChildren<StabSlash>(true))
            if (s != null && s.slashBlades != null && s.slashBlades.Length > 0) return true;
        var parent = rb.GetComponentInParent<StabSlash>();
        return parent != null && parent.slashBlades != null && parent.slashBlades.Length > 0;
    }

    // ---- physics can take apart what the ground gave

    // Every moving body within forty metres of the head, outside the player's rig and not made by this mod, gets a
    // relay so that its contacts with the ground are reported.
    private void RelayNearby()
    {
        var s = BonecraftMod.Settings;
        if (!s.Enabled.Value || !s.PhysicsBreaks.Value || Player.Head == null) return;
        var head = U.N3(Player.Head.position);
        var rig = Player.RigManager != null ? Player.RigManager.transform : null;
        foreach (var rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
        {
            if (rb == null || rb.isKinematic) continue;
            // Compares squared lengths, so no square root is taken per body.
            if ((U.N3(rb.worldCenterOfMass) - head).LengthSquared() > 40f * 40f) continue;
            if (rig != null && rb.transform.IsChildOf(rig)) continue;
            if (rb.gameObject.name.StartsWith("Bonecraft")) continue;
            if (rb.GetComponent<HitRelay>() == null) rb.gameObject.AddComponent<HitRelay>();
        }
    }

    // ---- a contact with the ground

    public void OnCollision(HitRelay relay, Collision c)
    {
        try
        {
            var rb = relay.GetComponent<Rigidbody>();
            if (rb == null) return;
            var s = BonecraftMod.Settings;
            var other = c.collider;
            if (!s.Enabled.Value || other == null || other.isTrigger) return;
            // Only ground without a body counts, and Contact reads contact 0, so a collision with
            // no contacts is dropped.
            if (other.attachedRigidbody != null || c.contactCount == 0) return;
            var now = Time.time;
            // A weapon still in hand, or let go within the last three seconds (a throw), strikes
            // as a melee blow.
            if (held.TryGetValue(rb.Pointer, out var h) && (h.HeldNow || now - h.LastHeld <= 3f))
            {
                if (s.MeleeBreaks.Value) Melee(rb, h, c, other, now);
            }
            else if (s.PhysicsBreaks.Value) Impact(rb, c, other, now);
        }
        catch (Exception e) { log.Warning("collision: " + e.Message); }
    }

    private static (N.Vector3 point, N.Vector3 incoming) Contact(Rigidbody rb, Collision c)
    {
        var cp = c.GetContact(0);
        var point = U.N3(cp.m_Point);
        var incoming = U.N3(cp.m_Normal);
        // The normal is turned to point from the contact toward the body's centre of mass,
        // whichever way the collision reported it.
        if (N.Vector3.Dot(incoming, U.N3(rb.worldCenterOfMass) - point) < 0f) incoming = -incoming;
        return (point, incoming);
    }

    // The energy of the blow sets the ticks; a blade digs as an axe, anything else with the best tool, and a held
    // weapon hits at most once every 0.15 seconds.
    private void Melee(Rigidbody rb, Held h, Collision c, Collider other, float now)
    {
        var s = BonecraftMod.Settings;
        var speed = U.N3(c.relativeVelocity).Length();
        if (now < h.NextHit || speed < s.MinMeleeSpeed.Value || s.MeleeDamage.Value <= 0f) return;
        var (point, incoming) = Contact(rb, c);
        // Example: 2 kg at 5 m/s gives 25 J; at 10 J per tick that is 2.5 ticks before MeleeDamage
        // scales it.
        var energy = 0.5f * rb.mass * speed * speed;
        // The clamp to 1..30 comes before the damage multiplier, so MeleeDamage can take the
        // result past 30.
        var ticks = Math.Clamp(energy / s.MeleeEnergyPerTick.Value, 1f, 30f) * s.MeleeDamage.Value;
        h.NextHit = now + 0.15f;
        if (s.LogPunches.Value) log.Msg($"{(h.Bladed ? "blade" : "blunt")} hit {speed:0.0} m/s ({energy:0} J, {ticks:0.0} ticks) on {other.gameObject.name}");
        digger.Hit(point, incoming, other, h.Bladed ? "axe" : "best", ticks, "M");
    }

    // Only the speed along the contact normal counts, so a graze breaks nothing, and each body strikes at most once
    // every quarter second.
    private void Impact(Rigidbody rb, Collision c, Collider other, float now)
    {
        var s = BonecraftMod.Settings;
        if (s.PhysicsDamage.Value <= 0f || (nextImpact.TryGetValue(rb.Pointer, out var ready) && now < ready)) return;
        var (point, incoming) = Contact(rb, c);
        // Example: 10 kg striking square-on at 3 m/s gives 45 J, but the same speed along the
        // ground gives close to 0 J.
        var speed = MathF.Abs(N.Vector3.Dot(U.N3(c.relativeVelocity), incoming));
        var energy = 0.5f * rb.mass * speed * speed;
        if (speed < s.MinPhysicsSpeed.Value || energy < s.MinPhysicsEnergy.Value) return;
        // Entries are never removed one by one, so the table is emptied once it passes 4096
        // bodies, which also clears every cooldown.
        if (nextImpact.Count > 4096) nextImpact.Clear();
        nextImpact[rb.Pointer] = now + 0.25f;
        var ticks = Math.Clamp(energy / s.PhysicsEnergyPerTick.Value, 1f, 30f) * s.PhysicsDamage.Value;
        if (s.LogPunches.Value) log.Msg($"impact of {rb.gameObject.name} ({rb.mass:0.0} kg at {speed:0.0} m/s: {energy:0} J, {ticks:0.0} ticks) on {other.gameObject.name}");
        digger.Hit(point, incoming, other, "best", ticks, "P");
    }

    // ---- a shot, in flight

    // The projectile of the chambered (or else the default) cartridge gives the damage multiplier, the pellet count
    // and the spread; every pellet is traced from the muzzle on its own.
    private void Fired(Gun gun)
    {
        try
        {
            var s = BonecraftMod.Settings;
            var muzzle = gun.firePointTransform;
            if (!s.Enabled.Value || !s.GunsBreak.Value || s.GunDamage.Value <= 0f || muzzle == null) return;
            ProjectileData? data = null;
            if (gun.chamberedCartridge != null) data = gun.chamberedCartridge.projectile;
            if (data == null && gun.defaultCartridge != null) data = gun.defaultCartridge.projectile;
            // Out-of-range projectile data is clamped: multiplier 0.1..10, 1..20 pellets, and at
            // least 2 degrees of spread when there is more than one pellet.
            float mult = data != null ? Math.Clamp(data.damageMultiplier, 0.1f, 10f) : 1f;
            int count = data != null ? Math.Clamp(data.count, 1, 20) : 1;
            float spread = data != null && count > 1 ? Math.Max(data.angle, 2f) : 0f;
            var origin = gun.GetComponentInParent<Rigidbody>();
            var rig = Player.RigManager != null ? Player.RigManager.transform : null;
            var from = U.N3(muzzle.position);
            var forward = U.N3(muzzle.forward);
            var ticks = mult * s.BulletTicks.Value * s.GunDamage.Value;
            for (int i = 0; i < count; i++) Trace(from, Spread(forward, spread), origin, rig, ticks);
        }
        catch (Exception e) { log.Warning("gun hit: " + e.Message); }
    }

    private void Trace(N.Vector3 from, N.Vector3 dir, Rigidbody? own, Transform? rig, float ticks)
    {
        Collider? side = null;
        RaycastHit hit = default;
        var hits = Physics.RaycastAll(U.V3(from), U.V3(dir), 300f, -1, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        foreach (var ray in hits)
        {
            var attached = ray.collider.attachedRigidbody;
            // Hits on the gun's own body or on the player's rig are skipped, so a shot never stops
            // at the shooter.
            if (attached != null && (own != null && attached.Pointer == own.Pointer ||
                rig != null && attached.transform.IsChildOf(rig))) continue;
            if (ray.distance >= best) continue;
            best = ray.distance; side = ray.collider; hit = ray;
        }
        // RaycastAll sorts nothing: the nearest hit counts, and only when it is not a body.
        if (side == null || side.attachedRigidbody != null) return;
        digger.Shot(U.N3(hit.point), U.N3(hit.normal), side, ticks);
    }

    private N.Vector3 Spread(N.Vector3 dir, float degrees)
    {
        if (degrees <= 0f) return dir;
        // The helper axis is switched when the aim is close to vertical, so the cross product does
        // not shrink toward zero.
        var up = MathF.Abs(dir.Y) > 0.9f ? N.Vector3.UnitX : N.Vector3.UnitY;
        var a = N.Vector3.Normalize(N.Vector3.Cross(dir, up));
        var b = N.Vector3.Cross(dir, a);
        float tan = MathF.Tan(degrees * MathF.PI / 180f);
        // The square root of a uniform value spreads pellets evenly over the disc. At 5 degrees
        // the disc radius is tan 5° ≈ 0.087 per metre of range.
        float r = MathF.Sqrt((float)random.NextDouble()), theta = (float)random.NextDouble() * MathF.PI * 2f;
        return N.Vector3.Normalize(dir + r * MathF.Cos(theta) * tan * a + r * MathF.Sin(theta) * tan * b);
    }
}
