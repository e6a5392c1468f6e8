/*
 * Steps a PunchDetector by hand against a wall placed far from the rest of the scene. Each
 * detector is primed with one step at the previous position, so the next step sees a 0.06 m move
 * in 0.02 s. Step takes the hand, the body's move, the time step, whether something is held and
 * the grip. It returns whether a punch landed, with the punch or a reason. Dispose turns the
 * mesh-collider requirement back off.
 */
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Bonecraft.Tests;

public class PunchDetectorTests : IDisposable
{
    const float Dt = 0.02f;
    static readonly Vector3 In = new(0, 0, 0.06f); // 3 m/s straight at the wall
    readonly List<GameObject> made = new();

    /// <summary>
    /// Settings is created only if no earlier test set it.
    /// </summary>
    public PunchDetectorTests() => BonecraftMod.Settings ??= new Settings();

    public void Dispose()
    {
        foreach (var go in made) Object.Destroy(go);
        BonecraftMod.Settings.RequireMeshCollider.Value = false;
    }

    // A static wall whose face toward the hand is at z = 0.9, away from anything else in the scene.
    GameObject Wall(bool mesh = false)
    {
        // The quad stands at z 0.9, and the box, 0.2 deep around z 1, spans 0.9 to 1.1.
        var go = mesh ? GameObject.CreatePrimitive(PrimitiveType.Quad) : new GameObject("wall");
        go.transform.localScale = new Vector3(2, 2, 1);
        if (mesh) go.transform.position = new Vector3(200, 0, 0.9f);
        else
        {
            go.AddComponent<BoxCollider>().size = new Vector3(1, 1, 0.2f);
            go.transform.position = new Vector3(200, 0, 1);
        }
        made.Add(go);
        return go;
    }

    static PunchDetector Primed(Vector3 hand)
    {
        var d = new PunchDetector("R");
        // This first step only records the position.
        d.Step(hand, Vector3.zero, Dt, false, 1, out _, out _);
        return d;
    }

    static string Refusal(Vector3 hand, Vector3 move)
    {
        Assert.False(Primed(hand - move).Step(hand, Vector3.zero, Dt, false, 1, out _, out var why));
        return why;
    }

    [Fact]
    public void FastFistHeadOnPunchesThenCoolsDown()
    {
        var wall = Wall(mesh: true);
        BonecraftMod.Settings.RequireMeshCollider.Value = true;
        var hand = new Vector3(200, 0, 0.85f);
        // 0.0424264 on two axes makes 0.06 m a step, 3 m/s, and the speed along the normal is 3 ×
        // √0.5, about 2.12.
        var diag = new Vector3(0, -0.0424264f, 0.0424264f); // 3 m/s, 45 degrees off the normal
        var d = Primed(hand - diag);
        Assert.True(d.Step(hand, Vector3.zero, Dt, false, 1, out var p, out var why));
        Assert.Null(why);
        Assert.Equal("R", p.Hand);
        Assert.Same(wall.GetComponent<MeshCollider>(), p.Collider);
        Assert.Equal(0.9f, p.Point.z, 3);
        Assert.Equal(-1f, p.Normal.z, 3);
        Assert.Equal(3 * MathF.Sqrt(0.5f), p.Speed, 2);
        // An immediate next step gives no punch and no reason.
        Assert.False(d.Step(hand + diag, Vector3.zero, Dt, false, 1, out _, out why));
        Assert.Null(why);
    }

    [Fact]
    public void MovingTheWholeBodyIsNoSwing()
    {
        Wall();
        var hand = new Vector3(200, 0, 0.8f);
        var d = Primed(hand - In);
        // The body moved as far as the hand, so there is no swing.
        Assert.False(d.Step(hand, In, Dt, false, 1, out _, out var why));
        Assert.Null(why);
    }

    [Fact]
    public void OpenHandClearsTheSwingButHoldingDoesNot()
    {
        Wall();
        var hand = new Vector3(200, 0, 0.8f);
        var d = Primed(hand - In);
        Assert.False(d.Step(hand, Vector3.zero, Dt, false, 0.5f, out _, out var why));
        Assert.Contains("not closed into a fist", why);
        // An open hand cleared the swing, so the fist that follows has nothing to punch with.
        Assert.False(d.Step(hand, Vector3.zero, Dt, false, 1, out _, out why));
        Assert.Null(why);

        d = Primed(hand - In);
        Assert.False(d.Step(hand, Vector3.zero, Dt, true, 1, out _, out why));
        Assert.Contains("holding", why);
        // Holding refuses only that step; the swing remains and the next step punches.
        Assert.True(d.Step(hand, Vector3.zero, Dt, false, 1, out _, out _));
    }

    [Fact]
    public void RefusesGlancingInsideNonMeshAndBodies()
    {
        var wall = Wall();
        // A 0.06 m move that is mostly sideways, with only 0.0104 toward the wall.
        Assert.Contains("glancing", Refusal(new Vector3(200, 0, 0.86f), new Vector3(0, 0.0591f, 0.0104f)));
        // The hand ends at z 1.2, past the wall's front face.
        Assert.Contains("already inside wall", Refusal(new Vector3(200, 0, 1.2f), In));
        BonecraftMod.Settings.RequireMeshCollider.Value = true;
        Assert.Contains("isn't a MeshCollider", Refusal(new Vector3(200, 0, 0.8f), In));
        BonecraftMod.Settings.RequireMeshCollider.Value = false;
        wall.AddComponent<Rigidbody>();
        // A wall with a Rigidbody gives no punch and no reason.
        Assert.Null(Refusal(new Vector3(200, 0, 0.8f), In));
    }
}
