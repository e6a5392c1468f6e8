// The start: plays the loader's and the game's part around the mod: loads it as MelonLoader does, builds a small level
// and the player, runs the frame loop in real time, and has one method per player action (for Program and the tests).
using System.Diagnostics;
using System.Globalization;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

public sealed class Game
{
    private const float Fixed = 0.02f, FrameTime = 1f / 30;
    /// <summary>How far from the head a hand reaches (m).</summary>
    private const float Reach = 1f;
    private const string Lit = "SLZ/LitMAS/LitMAS Standard";

    private readonly MelonMod mod;
    private readonly ManualResetEventSlim linked = new();
    private double frameTime, fixedTime;
    private float yaw, pitch;
    private Transform rig, head;
    private Hand left, right;
    private Rigidbody crate, sword, club;
    private Gun gun;
    private GameObject screen;

    /// <summary>The game starts (nothing of an earlier start stays: the tests start several in one process), then
    /// the loader's part: the mod found by its MelonInfo, made, given its logger, initialised.</summary>
    public Game()
    {
        Object.UnloadScene(all: true);
        Hooking.Clear();
        Page.Root = new Page("Root", Color.white);
        Player.Head = null;
        Player.LeftHand = Player.RightHand = null;
        Player.RigManager = null;
        // The link says once whether it reached Minecraft; a level takes about that long to load.
        MelonLogger.Logged += (_, text) => { if (text.Contains("Minecraft at")) linked.Set(); };
        Time.fixedDeltaTime = Fixed;
        mod = (MelonMod)MelonBase.Load(typeof(Bonecraft.BonecraftMod).Assembly);
    }

    /// <summary>A level load: its events around building the level and the player.</summary>
    public void Start(string levelTitle = "Example Level")
    {
        var info = new LevelInfo { title = levelTitle };
        Hooking.RaiseLevelLoading(info);
        Object.UnloadScene();
        BuildLevel();
        BuildPlayer();
        BuildProps();
        linked.Wait(5000);
        Hooking.RaiseLevelLoaded(info);
        screen = Object.FindObjectsOfType<MeshRenderer>().FirstOrDefault(r => r.name == "Bonecraft Minecraft Screen")?.gameObject;
    }

    // ---- the level

    /// <summary>Floor tiles (top at y 0, reaching past the wall) and a wall (z 3..4, x -4..4, y 0..4) in one static
    /// batch; a pillar whose meshes the CPU can't read, its collider included. All on whole metres, the block size.</summary>
    private static void BuildLevel()
    {
        var level = new GameObject("Level");
        var concrete = NewMaterial("Concrete");
        for (var i = 0; i < 4; i++)
            Piece(level, $"Floor {i}", new Vector3(i % 2 == 0 ? -2 : 2, -0.5f, i < 2 ? -1 : 5), new Vector3(4, 1, 6), concrete, "Concrete");
        // Concrete surface data, refined by the name: sandstone.
        Piece(level, "Sandstone Wall", new Vector3(0, 2, 3.5f), new Vector3(8, 4, 1), NewMaterial("Sandstone"), "Concrete");
        // Unreadable before the batch is made, so it stays out of it.
        var pillar = Piece(level, "Brick Pillar", new Vector3(2.5f, 1.5f, 1.5f), new Vector3(1, 3, 1), NewMaterial("Brick"), "RedBrick", false);
        var mesh = pillar.GetComponent<MeshFilter>().sharedMesh;
        mesh.UploadMeshData(true);
        pillar.AddComponent<MeshCollider>().sharedMesh = mesh;
        StaticBatchingUtility.Combine(level);
    }

    private static Material NewMaterial(string name) => new(Shader.Find(Lit)) { name = name };

    /// <summary>A box of the level: its mesh, renderer, surface data and, when asked, a BoxCollider.</summary>
    private static GameObject Piece(GameObject level, string name, Vector3 at, Vector3 size, Material material, string surface,
        bool box = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(level.transform, false);
        go.transform.localPosition = at;
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(name, size);
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        if (box) go.AddComponent<BoxCollider>().size = size;
        go.AddComponent<ImpactProperties>().surfaceData = new SurfaceData { name = surface };
        return go;
    }

    /// <summary>A box around the origin: four vertices a side, with normals and UVs, each side facing out.</summary>
    private static Mesh BoxMesh(string name, Vector3 size)
    {
        var v = new List<Vector3>();
        var n = new List<Vector3>();
        var uv = new List<Vector2>();
        var t = new List<int>();
        for (var axis = 0; axis < 3; axis++)
            for (var sign = -1; sign <= 1; sign += 2)
            {
                Vector3 normal = default, a = default, b = default;
                normal[axis] = sign;
                // a x b = normal, so Cross(b - a, c - a) of each triangle points out
                a[(axis + (sign > 0 ? 1 : 2)) % 3] = 1;
                b[(axis + (sign > 0 ? 2 : 1)) % 3] = 1;
                var c = Vector3.Scale(normal, size) * 0.5f;
                a = Vector3.Scale(a, size) * 0.5f;
                b = Vector3.Scale(b, size) * 0.5f;
                var first = v.Count;
                v.AddRange(new[] { c - a - b, c + a - b, c + a + b, c - a + b });
                n.AddRange(new[] { normal, normal, normal, normal });
                uv.AddRange(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
                t.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
        var mesh = new Mesh { name = name, vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray() };
        mesh.triangles = t.ToArray();
        return mesh;
    }

    /// <summary>The rig at the floor, its head 1.6 m up looking +Z at the wall (3 m off, at a cell's middle), two
    /// hands with controllers, and the shotgun held at the head.</summary>
    private void BuildPlayer()
    {
        var go = new GameObject("RigManager");
        rig = go.transform;
        rig.position = new Vector3(0.5f, 0, 0);
        head = Child(rig, "Head", new Vector3(0, 1.6f, 0));
        left = NewHand("L", -0.2f);
        right = NewHand("R", 0.2f);
        Player.RigManager = go.AddComponent<RigManager>();
        Player.Head = head;
        Player.LeftHand = left;
        Player.RightHand = right;

        // The shotgun's muzzle sits at the head and points along its forward.
        var g = Child(head, "Shotgun", Vector3.zero).gameObject;
        g.AddComponent<BoxCollider>().size = new Vector3(0.05f, 0.1f, 0.5f);
        g.AddComponent<Rigidbody>().isKinematic = true;
        gun = g.AddComponent<Gun>();
        gun.firePointTransform = Child(g.transform, "Fire Point", new Vector3(0, 0, 0.3f));
        var buckshot = new ProjectileData { name = "Buckshot", damageMultiplier = 0.5f, count = 4, angle = 2 };
        gun.chamberedCartridge = new CartridgeData { name = "12 Gauge", projectile = buckshot };
    }

    private Hand NewHand(string side, float x)
    {
        var t = Child(rig, "Hand " + side, new Vector3(x, 1.25f, 0.15f));
        var hand = t.gameObject.AddComponent<Hand>();
        hand.Controller = t.gameObject.AddComponent<BaseController>();
        return hand;
    }

    private static Transform Child(Transform parent, string name, Vector3 at)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = at;
        return t;
    }

    /// <summary>Bodies lying on the floor, off to the left: a crate to throw, a sword (with a blade) and a club.</summary>
    private void BuildProps()
    {
        crate = Body("Crate", new Vector3(-2.5f, 0.25f, 0.5f), new Vector3(0.5f, 0.5f, 0.5f), 10);
        sword = Body("Sword", new Vector3(-2.5f, 0.03f, -1), new Vector3(0.06f, 0.06f, 0.9f), 2);
        sword.gameObject.AddComponent<StabSlash>().slashBlades = new[] { new StabSlash.SlashBlade() };
        club = Body("Club", new Vector3(-2.5f, 0.04f, -2), new Vector3(0.08f, 0.08f, 0.7f), 2.5f);
    }

    private Rigidbody Body(string name, Vector3 at, Vector3 size, float mass)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = size;
        var body = go.AddComponent<Rigidbody>();
        body.mass = mass;
        return body;
    }

    // ---- the frame loop

    /// <summary>One physics step: the bodies, then the mod's OnFixedUpdate.</summary>
    public void Step()
    {
        fixedTime += Fixed;
        Time.time = (float)fixedTime;
        Time.deltaTime = Fixed;
        Physics.Simulate(Fixed);
        mod.OnFixedUpdate();
    }

    /// <summary>One frame: the clocks, the keys in Input.KeysDown for this frame only, OnUpdate, OnLateUpdate, then
    /// the render thread's plugin events.</summary>
    public void Frame(float dt)
    {
        frameTime += dt;
        Time.time = Time.unscaledTime = (float)frameTime;
        Time.deltaTime = dt;
        mod.OnUpdate();
        mod.OnLateUpdate();
        GL.RunPluginEvents();
        Input.KeysDown.Clear();
    }

    /// <summary>The game runs a while, in real time, so that Minecraft's answers arrive meanwhile.</summary>
    public void Wait(float seconds) => Run(seconds);

    /// <summary>Frames of 1/30 s in real time, each after the physics steps that fit before it. Before each step,
    /// <paramref name="each"/> (when given) moves things and says whether to go on.</summary>
    private void Run(float seconds, Func<bool> each = null)
    {
        var clock = Stopwatch.StartNew();
        var end = frameTime + seconds - 1e-6;
        var go = true;
        for (var frames = 1; go && frameTime < end; frames++)
        {
            while (go && fixedTime + Fixed <= frameTime + FrameTime + 1e-6)
                if (go = each?.Invoke() ?? true) Step();
            var ahead = TimeSpan.FromSeconds(frames * FrameTime) - clock.Elapsed;
            if (ahead > TimeSpan.Zero) Thread.Sleep(ahead);
            Frame(FrameTime);
        }
    }

    /// <summary>Runs <paramref name="each"/> before each of so many physics steps.</summary>
    private void Over(int steps, Action each)
    {
        var i = 0;
        Run(steps * Fixed + 1, () =>
        {
            if (i++ == steps) return false;
            each();
            return true;
        });
    }

    /// <summary>The loader's part at the game's end.</summary>
    public void Quit() => mod.OnDeinitializeMelon();

    // ---- the player's actions

    /// <summary>The nearest static surface straight ahead of the head.</summary>
    private bool Aim(out RaycastHit hit)
    {
        var hits = Physics.RaycastAll(head.position, head.forward, 50, ~0, QueryTriggerInteraction.Ignore)
            .Where(h => h.collider.attachedRigidbody == null).OrderBy(h => h.distance).ToList();
        hit = hits.FirstOrDefault();
        return hits.Count > 0;
    }

    private static string Ahead(RaycastHit hit) => $"{hit.collider.gameObject.name} at {hit.point}, {hit.distance:0.00} m ahead";

    /// <summary>Closes (or opens) the hand and swings it at what is ahead, at 4 m/s relative to the head, up to
    /// the surface; it stays there a moment and goes back to its place at 1 m/s (too slow to count).</summary>
    public string Punch(string hand, bool fist = true)
    {
        var h = hand.ToUpperInvariant() == "L" ? left : right;
        if (!Aim(out var hit)) return "nothing ahead to punch";
        if (hit.distance > Reach) return $"out of reach: {Ahead(hit)} (move closer)";
        var c = h.Controller;
        c.IndexCurl = c.MiddleCurl = c.RingCurl = c.PinkyCurl = fist ? 1 : 0.1f;
        var t = h.transform;
        var rest = t.localPosition;
        var stop = hit.point - (hit.point - t.position).normalized * 0.05f;
        Run(2, () => Toward(t, stop, 4 * Fixed));
        Run(0.1f);
        Run(2, () => Toward(t, rig.TransformPoint(rest), 1 * Fixed));
        t.localPosition = rest;
        return $"{(fist ? "fist" : "open hand")} {hand} swung at {Ahead(hit)}";
    }

    /// <summary>Moves a transform one step toward a point; false once it is there.</summary>
    private static bool Toward(Transform t, Vector3 to, float step)
    {
        var d = to - t.position;
        if (d.magnitude < 1e-4f) return false;
        t.position = d.magnitude <= step ? to : t.position + d.normalized * step;
        return true;
    }

    /// <summary>The trigger pulled: the shotgun (muzzle at the head, along its forward) fires.</summary>
    public string Shoot()
    {
        var at = Aim(out var hit) ? Ahead(hit) : "nothing";
        Hooking.RaisePostFireGun(gun);
        return "fired the shotgun at " + at;
    }

    /// <summary>The weapon taken in the right hand, held for a step, then swung at what is ahead at 6 m/s from just
    /// in front of it; put back on the floor once it struck.</summary>
    public string Swing(bool bladed)
    {
        var body = bladed ? sword : club;
        if (!Aim(out var hit)) return "nothing ahead to hit";
        var home = body.position;
        right.m_CurrentAttachedGO = body.gameObject;
        Over(1, () => { });
        var dir = (hit.point - head.position).normalized;
        body.position = hit.point - dir * 0.3f;
        body.velocity = dir * 6;
        Run(2, () => body.velocity.sqrMagnitude > 0);
        right.m_CurrentAttachedGO = null;
        body.position = home;
        body.velocity = Vector3.zero;
        return $"swung the {body.name} at {Ahead(hit)}";
    }

    /// <summary>The crate thrown from in front of the head at what is ahead, at 8 m/s; it is left where it falls.</summary>
    public string Throw()
    {
        if (!Aim(out var hit)) return "nothing ahead to throw at";
        var from = head.position + head.forward * 0.3f;
        crate.position = from;
        crate.velocity = (hit.point - from).normalized * 8;
        Run(3, () => crate.velocity.sqrMagnitude > 0);
        return $"threw the crate at {Ahead(hit)}; it struck at {crate.position}";
    }

    /// <summary>Turns right by yaw and looks up by pitch (degrees), at 180 degrees a second so that the hands
    /// turning with the body don't swing like a punch.</summary>
    public string Turn(float yawDegrees, float pitchDegrees = 0)
    {
        var to = Math.Clamp(pitch + pitchDegrees, -89, 89);
        var steps = Math.Max(1, (int)MathF.Ceiling(MathF.Max(MathF.Abs(yawDegrees), MathF.Abs(to - pitch)) / (180 * Fixed)));
        float dy = yawDegrees / steps, dp = (to - pitch) / steps;
        Over(steps, () =>
        {
            rig.rotation = Quaternion.AngleAxis(yaw += dy, Vector3.up);
            head.localRotation = Quaternion.AngleAxis(-(pitch += dp), Vector3.right);
        });
        return $"facing {yaw:0.#} degrees right, {pitch:0.#} up";
    }

    /// <summary>Walks forward (back for negative metres) at 2 m/s, keeping height.</summary>
    public string Move(float metres)
    {
        var steps = Math.Max(1, (int)MathF.Ceiling(MathF.Abs(metres) / (2 * Fixed)));
        var step = rig.forward * (metres / steps);
        Over(steps, () => rig.position += step);
        return $"head at {head.position}";
    }

    /// <summary>A key pressed for one frame.</summary>
    public void Key(KeyCode key)
    {
        Input.KeysDown.Add(key);
        Run(FrameTime);
    }

    // ---- the settings page (BoneMenu)

    private static IEnumerable<(Page Page, Element Element)> Elements(Page page) => page == null ? []
        : page.Elements.Select(e => (page, e)).Concat(page.Pages.SelectMany(Elements));

    /// <summary>Every element of the menu's pages, with its value.</summary>
    public List<string> Menu() => Elements(Page.Root).Select(x => $"{x.Page.Name} / {x.Element.ElementName}: " + (x.Element is
        FloatElement f ? $"{f.Value} ({f.MinValue}..{f.MaxValue}, step {f.Increment})" : ((BoolElement)x.Element).Value ? "on" : "off"))
        .ToList();

    /// <summary>Changes one element through the menu: a switch takes on/off, a number a value.</summary>
    public string Set(string element, string value)
    {
        var e = Elements(Page.Root).Select(x => x.Element)
            .FirstOrDefault(x => string.Equals(x.ElementName, element, StringComparison.OrdinalIgnoreCase));
        switch (e)
        {
            case BoolElement b when value.ToLowerInvariant() is "on" or "true" or "1" or "off" or "false" or "0":
                b.SetValue(value.ToLowerInvariant() is "on" or "true" or "1");
                return $"{b.ElementName}: {(b.Value ? "on" : "off")}";
            case FloatElement f when float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var x):
                f.SetValue(x);
                return $"{f.ElementName}: {f.Value}";
            case null:
                return $"no menu element \"{element}\"";
            default:
                return $"{e.ElementName} doesn't take \"{value}\"";
        }
    }

    // ---- what the mod made or changed

    /// <summary>The scene's objects that the mod made or changed, one a line.</summary>
    public List<string> Scene()
    {
        var lines = new List<string>();
        var materials = new HashSet<Material>();
        var pieces = new List<(string Of, Collider Box)>();
        foreach (var go in Object.FindObjectsOfType<GameObject>())
        {
            var name = go.name;
            var r = go.GetComponent<MeshRenderer>();
            var mesh = go.GetComponent<MeshFilter>()?.sharedMesh;
            var col = go.GetComponent<Collider>();
            if (r != null && name.StartsWith("Bonecraft") && go != screen) materials.UnionWith(r.sharedMaterials.Where(m => m != null));
            if (name.StartsWith("Bonecraft wall ("))
                lines.Add($"wall {name[15..]}: {string.Join(", ", go.GetComponentsInChildren<BoxCollider>().Select(b => Box(b.bounds)))}");
            else if (name == "Bonecraft carve" && col != null) pieces.Add((go.transform.parent.parent.name, col));
            else if (name == "Bonecraft crack") lines.Add($"crack at {r.bounds.center}: {r.sharedMaterial.name}");
            else if (name.StartsWith("Bonecraft particles ")) lines.Add($"particles {name[20..]}: {mesh.vertexCount / 4}");
            else if (go.GetComponent<AudioSource>() is { Plays: > 0 } s)
                lines.Add($"sound: {s.clip?.name} at volume {s.volume:0.00}, pitch {s.pitch:0.00}, played {s.Plays} time(s)");
            if (mesh != null && mesh.name.StartsWith("Bonecraft cut")) lines.Add($"cut mesh {mesh.name}: {Triangles(mesh)} triangles");
            if (col is MeshCollider mc && mc.sharedMesh != null && mc.sharedMesh.name.StartsWith("Bonecraft"))
                lines.Add($"cut collider mesh {mc.sharedMesh.name}: {Triangles(mc.sharedMesh)} triangles");
            if (r != null && !r.enabled) lines.Add($"renderer off: {name}");
            if (col != null && !col.enabled) lines.Add($"collider off: {name} ({col.GetType().Name})");
        }
        foreach (var g in pieces.GroupBy(p => p.Of))
            lines.Add($"collider pieces of {g.Key}: {g.Count()}: {string.Join(", ", g.Select(p => Box(p.Box.bounds)))}");
        foreach (var m in materials.OrderBy(m => m.name))
            lines.Add($"material {m.name} ({m.shader.name}): " + (m.mainTexture is { } t ? $"texture {t.name} {t.width}x{t.height}" : "no texture"));
        if (screen != null)
            lines.Add($"screen: {(screen.activeSelf ? "shown" : "hidden")} at {screen.transform.position}, scale " +
                $"{screen.transform.localScale}, {screen.GetComponent<MeshRenderer>().sharedMaterial.mainTexture?.name ?? "no frame yet"}");
        lines.Add($"GPU references not released: {D3D11.Live}");
        return lines;
    }

    private static string Box(Bounds b) => $"{b.min}..{b.max}";

    private static int Triangles(Mesh m) => Enumerable.Range(0, m.subMeshCount).Sum(i => m.GetSubMesh(i).indexCount) / 3;
}
