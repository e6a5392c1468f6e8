using Example;

namespace Bonecraft.Tests;

internal static class Games
{
    /// <summary>A game started in a fresh working folder with the given preferences, its mod's Url pointing at a
    /// new peer; the level loaded and the link open.</summary>
    public static Game Start(out Peer peer, string prefs = "")
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("bonecraft").FullName);
        peer = new Peer();
        Directory.CreateDirectory("UserData");
        File.WriteAllText("UserData/MelonPreferences.cfg", $"[Bonecraft]\nUrl = \"{peer.Url}\"\n{prefs}");
        var game = new Game();
        game.Start();
        peer.WaitConnected();
        return game;
    }
}
