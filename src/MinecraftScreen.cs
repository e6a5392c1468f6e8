using System.IO.MemoryMappedFiles;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Bonecraft;

/// <summary>A quad in front of the player mirroring the Java game, which publishes its frames into a
/// named shared-memory mapping.</summary>
internal sealed class MinecraftScreen : IDisposable
{
    private const int Magic = 0x52464342; // "BCFR"
    private const int SlotDesc = 256;
    private const int SlotDescBytes = 64;

    private readonly string name;
    private readonly MelonLoader.MelonLogger.Instance log;
    private MemoryMappedFile file;
    private MemoryMappedViewAccessor view;
    private unsafe byte* mem;
    private float nextOpen;
    private long lastPublish;
    private GameObject quad;
    private Material material;
    private Texture2D texture;
    private bool hidden;

    public MinecraftScreen(string name, MelonLoader.MelonLogger.Instance log)
    {
        this.name = name;
        this.log = log;
    }

    public void Spawn()
    {
        quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = "Bonecraft Minecraft Screen";
        // Without its collider the screen doesn't block the player or the punch sphere-cast.
        Object.Destroy(quad.GetComponent<Collider>());
        Shader unlit = null;
        // The first shader in the Shaders list that exists is used.
        foreach (var name in Shaders)
        {
            unlit = Shader.Find(name);
            if (unlit != null) break;
        }
        if (unlit == null)
        {
            log.Warning("no unlit shader found; the screen uses the default material");
            material = quad.GetComponent<MeshRenderer>().material;
        }
        else
        {
            material = new Material(unlit);
            quad.GetComponent<MeshRenderer>().material = material;
        }
        material.color = Color.white;
        // Spawn can run again after frames have arrived, so the current texture is reapplied to
        // the new material.
        if (texture != null) SetTexture(texture);
        // The hidden state carries over into a new quad.
        quad.SetActive(!hidden);
        PlaceInFrontOfPlayer();
    }

    public void Toggle()
    {
        hidden = !hidden;
        if (quad != null) quad.SetActive(!hidden);
    }

    public void PlaceInFrontOfPlayer()
    {
        var head = BoneLib.Player.Head;
        // Does nothing before Spawn or while there is no head.
        if (quad == null || head == null) return;
        var fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up);
        // Looking almost straight up or down leaves no usable horizontal direction, so world
        // forward is used.
        if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
        fwd.Normalize();
        quad.transform.position = head.position + fwd * BonecraftMod.Settings.ScreenDistance.Value;
        quad.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up);
        Resize();
    }

    private void Resize()
    {
        var w = BonecraftMod.Settings.ScreenWidth.Value;
        // Height is width times this ratio; with no frame yet, a width of 1.6 gives a height of
        // 0.9.
        var aspect = texture != null ? (float)texture.height / texture.width : 9f / 16f;
        quad.transform.localScale = new Vector3(w, w * aspect, 1);
    }

    private void SetTexture(Texture2D t)
    {
        material.mainTexture = t;
        // URP's unlit shader samples _BaseMap rather than the main texture.
        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", t);
    }

    private unsafe bool TryOpen()
    {
        if (Time.unscaledTime < nextOpen) return false;
        // The retry time is set before trying, so failed attempts happen at most once every 2
        // seconds.
        nextOpen = Time.unscaledTime + 2;
        try
        {
            file = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
            view = file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            byte* b = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref b);
            // PointerOffset moves the pointer to the start of the view. The acquired pointer is
            // released in Close.
            b += view.PointerOffset;
            if (*(int*)b != Magic)
            {
                log.Warning(name + " isn't a Bonecraft frame mapping");
                Close();
                return false;
            }
            mem = b;
            // Resets the last-published marker, so the first frame from a newly opened mapping
            // counts as new.
            lastPublish = 0;
            log.Msg("reading Minecraft's frames from " + name);
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (Exception e) { log.Warning("couldn't open " + name + ": " + e.Message); Close(); return false; }
    }

    private unsafe void Close()
    {
        if (mem != null)
        {
            view.SafeMemoryMappedViewHandle.ReleasePointer();
            mem = null;
        }
        view?.Dispose();
        file?.Dispose();
        view = null;
        file = null;
    }

    public void Dispose() => Close();

    private static readonly string[] Shaders =
        ["Universal Render Pipeline/Unlit", "Unlit/Texture", "UI/Default", "Sprites/Default"];
}
