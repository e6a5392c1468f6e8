using System.Collections.Generic;
using Il2CppInterop.Runtime.Injection;
using System.Text.Json;
using MelonLoader;
using UnityEngine;

namespace Bonecraft;

/// <summary>
/// What a Minecraft block is made of (its hardness and its sounds), asked of
/// the bridge once per block type and kept. Until the answer arrives a block
/// has the defaults; a block type is asked for the way textures are
/// (BlockLook.Texture), and asked again when the link comes back.
/// </summary>
internal sealed class Blocks
{
    public sealed class Info
    {
        public bool Known;
        /// <summary>
        /// Defaults a block keeps until OnInfo sets Known.
        /// </summary>
        public float Hardness = 1.5f;
        public float Resistance = 6f;
        public string Hit, Break;          // sound keys, null until known
        public float Volume = 1f, Pitch = 1f;
    }

    private readonly Link link;
    private readonly Dictionary<string, Info> infos = new();
    private readonly HashSet<string> asked = new();

    public Blocks(Link link)
    {
        this.link = link;
        // Ids not yet Known are forgotten as asked. They are sent again at their next InfoFor, not
        // right away.
        link.Connected += () => asked.RemoveWhere(id => !infos.TryGetValue(id, out Info i) || !i.Known);
    }

    /// <summary>The block's facts, asking the bridge for them the first time: the default
    /// until they arrive (Known).</summary>
    public Info InfoFor(string id)
    {
        // The same Info object is returned each time and filled in by OnInfo, so a caller holding
        // it sees later values.
        if (!infos.TryGetValue(id, out Info info))
            infos[id] = info = new Info();
        if (!info.Known && asked.Add(id))
            link.Send(Json.Obj("t", "blockinfo", "block", id));
        return info;
    }
    /// <summary>A "blockinfo" message: hardness, resistance, and the block's own sounds.</summary>
    public void OnInfo(JsonElement m)
    {
        string id = m.GetProperty("block").GetString();
        // An answer for an id never asked still creates its entry.
        if (!infos.TryGetValue(id, out Info info))
            infos[id] = info = new Info();
        // Known is set only with hardness. When hardness is present, resistance must be too, or
        // GetProperty throws.
        if (m.TryGetProperty("hardness", out JsonElement h))
        {
            info.Hardness = h.GetSingle();
            info.Resistance = m.GetProperty("resistance").GetSingle();
            info.Known = true;
        }
        // Sounds are optional. Without them Hit and Break stay null.
        if (m.TryGetProperty("sound", out JsonElement s))
        {
            info.Hit = s.GetProperty("hit").GetString();
            info.Break = s.GetProperty("break").GetString();
            info.Volume = s.GetProperty("volume").GetSingle();
            info.Pitch = s.GetProperty("pitch").GetSingle();
        }
    }
}
