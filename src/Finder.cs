/*
 * Collects the Minecraft game folders known to the CurseForge, official, Prism and Modrinth
 * launchers, plus folders the caller adds, as GameCopy records. FindAll runs each launcher scanner
 * in a fixed order, and each scanner appends to one shared list. User folders are appended last.
 * Duplicates are then dropped by game folder, keeping the first, so a launcher's entry wins over a
 * user-added entry for the same folder. Each scanner fills in name, version, loader and
 * last-played time from that launcher's own files where it can.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ElteVel {

// Finds every Minecraft folder a launcher knows about.
public static class Finder {
  public static List<GameCopy> FindAll(IEnumerable<string> extraFolders) {
    var list = new List<GameCopy>();
    CurseForge(list);
    OfficialLauncher(list);
    Prism(list);
    Modrinth(list);
    if (extraFolders != null) foreach (string f in extraFolders) AddFolder(list, f);

    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var kept = new List<GameCopy>();
    // HashSet.Add returns false for a folder already seen, compared case-insensitively on
    // Util.Full of GameDir, so only the first GameCopy per folder survives and the call order
    // above decides its Launcher label.
    foreach (GameCopy g in list) if (seen.Add(Util.Full(g.GameDir))) kept.Add(g);
    return kept;
  }

  /// <summary>
  /// RoundtripKind keeps a trailing Z or offset in the parsed Kind, so ToLocalTime converts from
  /// the right zone. Empty input, unparseable input and any year up to 2000 all yield
  /// DateTime.MinValue.
  /// </summary>
  static DateTime ParseTime(string s) {
    DateTime d;
    if (!string.IsNullOrEmpty(s)
        && DateTime.TryParse(s, null,
             System.Globalization.DateTimeStyles.RoundtripKind, out d)
        && d.Year > 2000)
      return d.ToLocalTime();
    return DateTime.MinValue;
  }

  /// <summary>
  /// Every subfolder of Instances becomes an entry, even when its minecraftinstance.json cannot be
  /// read. When no name comes back from the JSON, the folder name is used.
  /// </summary>
  static void CurseForge(List<GameCopy> list) {
    string root = Path.Combine(Util.Env("USERPROFILE"),
      @"curseforge\minecraft\Instances");
    foreach (string dir in Util.Dirs(root)) {
      var json = Util.ReadJson(Path.Combine(dir, "minecraftinstance.json"));
      var g = new GameCopy {
        Launcher = "CurseForge", GameDir = dir, Source = "minecraftinstance.json",
        Name = Util.Str(json, "name") ?? Path.GetFileName(dir),
        McVersion = Util.Str(json, "gameVersion"),
        Loader = Util.Str(Util.Obj(json, "baseModLoader"), "name"),
        LastPlayed = ParseTime(Util.Str(json, "lastPlayed")) };
      list.Add(g);
    }
  }

  /// <summary>
  /// Adds one entry per profile in launcher_profiles.json. Profiles without a gameDir all point at
  /// the same .minecraft folder, so FindAll's de-duplication keeps just the first of them.
  /// </summary>
  static void OfficialLauncher(List<GameCopy> list) {
    string mc = Path.Combine(Util.Env("APPDATA"), ".minecraft");
    var json = Util.ReadJson(Path.Combine(mc, "launcher_profiles.json"));
    var profiles = Util.Obj(json, "profiles");
    if (profiles == null) return;
    foreach (var kv in profiles) {
      var p = kv.Value as Dictionary<string, object>;
      if (p == null) continue;

      string dir = Util.Str(p, "gameDir");
      if (string.IsNullOrEmpty(dir)) dir = mc;  // no gameDir means the standard one
      string type = Util.Str(p, "type");
      string name = Util.Str(p, "name");
      // Profiles without their own name are named after what they do.
      if (string.IsNullOrEmpty(name))
        name = type == "latest-release" ? "Minecraft Launcher (latest release)"
             : type == "latest-snapshot" ? "Minecraft Launcher (latest snapshot)"
             : "Minecraft Launcher";
      string ver = Util.Str(p, "lastVersionId");
      // These two ids follow the newest release or snapshot rather than naming a version, so no
      // version is recorded for them.
      if (ver == "latest-release" || ver == "latest-snapshot") ver = null;

      var g = new GameCopy {
        Launcher = "Minecraft Launcher", GameDir = dir, Source = "launcher_profiles.json",
        Name = name, McVersion = ver,
        LastPlayed = ParseTime(Util.Str(p, "lastUsed")) };
      list.Add(g);
    }
  }

  static void Prism(List<GameCopy> list) {
    string appdata = Path.Combine(Util.Env("APPDATA"), "PrismLauncher");
    string root = Path.Combine(appdata, "instances");
    // The last InstanceDir= line in prismlauncher.cfg overrides the default instances folder. A
    // relative value is resolved against the PrismLauncher app-data folder.
    string cfg = Util.ReadText(Path.Combine(appdata, "prismlauncher.cfg"));
    if (cfg != null)
      foreach (string line in cfg.Split('\n')) {
        if (line.StartsWith("InstanceDir=")) {
          // 12 is the length of "InstanceDir=". Trim also strips a trailing carriage return, since
          // these lines were split on newline only.
          string v = line.Substring(12).Trim();
          if (v.Length > 0)
            root = Path.IsPathRooted(v) ? v : Path.Combine(appdata, v);
        }
      }

    foreach (string dir in Util.Dirs(root)) {
      string inst = Util.ReadText(Path.Combine(dir, "instance.cfg"));
      // Folders without an instance.cfg are not treated as instances.
      if (inst == null) continue;
      var g = new GameCopy { Launcher = "Prism", Source = "instance.cfg",
        Name = Path.GetFileName(dir) };
      foreach (string line in inst.Split('\n')) {
        string l = line.TrimEnd('\r');
        if (l.StartsWith("name=")) g.Name = l.Substring(5);
        if (l.StartsWith("lastLaunchTime=")) {
          long ms;
          // lastLaunchTime holds milliseconds since the Unix epoch in UTC. A zero or non-numeric
          // value leaves LastPlayed unset.
          if (long.TryParse(l.Substring(15), out ms) && ms > 0)
            g.LastPlayed = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
              .AddMilliseconds(ms).ToLocalTime();
        }
      }

      var mmc = Util.ReadJson(Path.Combine(dir, "mmc-pack.json"));
      object comps;
      if (mmc != null && mmc.TryGetValue("components", out comps)
          && comps is System.Collections.ArrayList)
        foreach (object o in (System.Collections.ArrayList)comps) {
          var c = o as Dictionary<string, object>;
          string uid = Util.Str(c, "uid");
          if (uid == "net.minecraft")
            g.McVersion = Util.Str(c, "version") ?? Util.Str(c, "cachedVersion");
          if (uid == "net.fabricmc.fabric-loader")
            g.Loader = "Fabric " + Util.Str(c, "version");
          if (uid == "net.neoforged") g.Loader = "NeoForge " + Util.Str(c, "version");
          if (uid == "net.minecraftforge") g.Loader = "Forge " + Util.Str(c, "version");
          if (uid == "org.quiltmc.quilt-loader")
            g.Loader = "Quilt " + Util.Str(c, "version");
        }

      string mcNew = Path.Combine(dir, ".minecraft");
      string mcOld = Path.Combine(dir, "minecraft");
      // .minecraft is used only when it exists and minecraft does not. In every other case,
      // including when neither exists, the minecraft subfolder is chosen.
      g.GameDir = Directory.Exists(mcNew) && !Directory.Exists(mcOld) ? mcNew : mcOld;
      list.Add(g);
    }
  }

  /// <summary>
  /// Checks two app-data roots and takes every folder under their profiles folder as a game folder,
  /// reading no files.
  /// </summary>
  static void Modrinth(List<GameCopy> list) {
    foreach (string root in new string[] {
        Path.Combine(Util.Env("APPDATA"), "ModrinthApp"),
        Path.Combine(Util.Env("APPDATA"), "com.modrinth.theseus") }) {
      foreach (string dir in Util.Dirs(Path.Combine(root, "profiles")))
        list.Add(new GameCopy { Launcher = "Modrinth App", GameDir = dir,
          Name = Path.GetFileName(dir), Source = "folder name" });
    }
  }

  // A folder, or the maps folders you keep in a folder.
  public static int AddFolder(List<GameCopy> list, string folder) {
    // Returns how many entries were added: 0 for a missing folder, 1 when the folder is itself a
    // game folder, otherwise the number of game folders found beneath it.
    if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return 0;
    if (LooksLikeGameDir(folder)) {
      list.Add(new GameCopy { Launcher = "Your folder", GameDir = folder,
        Name = Path.GetFileName(Util.Full(folder)), Source = "added by you" });
      return 1;
    }
    int n = 0;
    foreach (string dir in Util.Dirs(folder)) {
      if (LooksLikeGameDir(dir)) {
        list.Add(new GameCopy { Launcher = "Your folder", GameDir = dir,
          Name = Path.GetFileName(dir), Source = "added by you" });
        n++;
        continue;
      }
      // One level further down, for when someone picked the folder above the pile.
      foreach (string sub in new string[] { "minecraft", ".minecraft" }) {
        string m = Path.Combine(dir, sub);
        if (LooksLikeGameDir(m)) {
          list.Add(new GameCopy { Launcher = "Your folder", GameDir = m,
            Name = Path.GetFileName(dir), Source = "added by you" });
          n++;
          break;
        }
      }
    }
    return n;
  }

  /// <summary>
  /// Any one of the map-mod folders, a saves folder or options.txt is enough to count as a game
  /// folder.
  /// </summary>
  public static bool LooksLikeGameDir(string d) {
    return Directory.Exists(Path.Combine(d, "xaero"))
        || Directory.Exists(Path.Combine(d, "XaeroWorldMap"))
        || Directory.Exists(Path.Combine(d, "XaeroWaypoints"))
        || Directory.Exists(Path.Combine(d, "saves"))
        || File.Exists(Path.Combine(d, "options.txt"));
  }
}

}
