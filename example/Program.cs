// The start: plays the loader's and the game's part around the mod, from a terminal. It loads the mod and a small
// level (see Game), then reads the player's actions one a line from standard input (a pipe or a file runs the same
// way) until "quit" or the end of the input. Run it in the folder where UserData/ should land; the mod's log lines
// and "scene" show what happened.
using System.Globalization;
using Example;
using UnityEngine;

const string Actions = """
    actions, one a line (# starts a comment):
      punch L|R [open]    swing a hand, a fist or open, at what is ahead (within 1 m)
      shoot               fire the shotgun along the head's forward
      swing blade|blunt   swing the sword or the club at what is ahead
      throw               throw the crate at what is ahead
      turn <yaw> [pitch]  turn right, look up (degrees; negative: left, down)
      move <metres>       walk forward (negative: back)
      key F9|F10          F9 places the Minecraft screen, F10 shows or hides it
      menu                the settings page
      set <element> <v>   change a menu element (on/off or a number): set Gun Damage x 2
      wait <seconds>      let the game run
      scene               what the mod made or changed in the scene
      quit
    """;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
var game = new Game();
game.Start();
Console.WriteLine(Actions);
for (string line; (line = Console.ReadLine()) != null;)
{
    var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (w.Length == 0 || w[0].StartsWith('#')) continue;
    Console.WriteLine("> " + string.Join(' ', w));
    if (w[0] == "quit") break;
    float F(int i) => float.Parse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture);
    try
    {
        List<string> said = (w[0], w.Length) switch
        {
            ("punch", 2 or 3) when w[1] is "L" or "R" && (w.Length == 2 || w[2] == "open") => [game.Punch(w[1], w.Length == 2)],
            ("shoot", 1) => [game.Shoot()],
            ("swing", 2) when w[1] is "blade" or "blunt" => [game.Swing(w[1] == "blade")],
            ("throw", 1) => [game.Throw()],
            ("turn", 2 or 3) => [game.Turn(F(1), w.Length == 3 ? F(2) : 0)],
            ("move", 2) => [game.Move(F(1))],
            ("key", 2) when w[1] is "F9" or "F10" => Done(() => game.Key(Enum.Parse<KeyCode>(w[1]))),
            ("menu", 1) => game.Menu(),
            ("set", > 2) => [game.Set(string.Join(' ', w[1..^1]), w[^1])],
            ("wait", 2) => Done(() => game.Wait(F(1))),
            ("scene", 1) => game.Scene(),
            _ => throw new FormatException(),
        };
        foreach (var s in said) Console.WriteLine("  " + s);
        // Minecraft's answers arrive meanwhile and are handled.
        if (w[0] is not ("menu" or "wait" or "scene")) game.Wait(0.5f);
    }
    catch (FormatException)
    {
        Console.WriteLine(Actions);
    }
}
game.Quit();

List<string> Done(Action action)
{
    action();
    return [];
}
