using System.IO.MemoryMappedFiles;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Bonecraft;

/// <summary>A quad in front of the player mirroring the Java game, which publishes its frames into a
/// named shared-memory mapping.</summary>
internal sealed class MinecraftScreen : IDisposable
{
    // The mapping, little-endian: the magic at 0; at PublishCount a long that grows by one with each
    // frame published; at NewestSlot the int index of the slot that frame is in. Slot i is described
    // at SlotDesc + i * SlotDescBytes: width (int) at 0, height (int) at 4, and at 8 the offset (long)
    // of its pixels from the start of the mapping: width * height RGBA bytes, bottom row first, as an
    // OpenGL read of Minecraft's screen gives them.
    private const int Magic = 0x52464342; // "BCFR"
    private const int PublishCount = 8;
    private const int NewestSlot = 16;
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

    /// <summary>Each late update: follows the head if set to, opens the mapping while it isn't open,
    /// and shows the newest frame published into it.</summary>
    public unsafe void Tick()
    {
        if (quad == null) return;
        if (BonecraftMod.Settings.ScreenFollowsHead.Value) PlaceInFrontOfPlayer();
        if (mem == null && !TryOpen()) return;
        ReadFrame(mem);
    }

    /// <summary>Copies the newest frame of a mapping laid out as above into the texture, when it is
    /// newer than the last one shown.</summary>
    internal unsafe void ReadFrame(byte* map)
    {
        long published = *(long*)(map + PublishCount);
        if (published == lastPublish) return;
        byte* slot = map + SlotDesc + *(int*)(map + NewestSlot) * SlotDescBytes;
        int w = *(int*)slot, h = *(int*)(slot + 4);
        if (w <= 0 || h <= 0) return;
        lastPublish = published;
        if (texture == null || texture.width != w || texture.height != h)
        {
            if (texture != null) Object.Destroy(texture);
            texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "Bonecraft Minecraft frame" };
            SetTexture(texture);
            Resize();
        }
        texture.LoadRawTextureData((IntPtr)(map + *(long*)(slot + 8)), w * h * 4);
        texture.Apply();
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
            mem = b;
            if (*(int*)b != Magic)
            {
                log.Warning(name + " isn't a Bonecraft frame mapping");
                Close();
                return false;
            }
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
