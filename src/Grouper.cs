/*
 * Decides which multiplayer map folders belong to the same world and groups them. Run judges every
 * pair once with Judge, which combines the world id with a tile-by-tile land comparison from
 * Terrain. Run then merges Same pairs into groups, strongest match first, refusing any merge that
 * would join maps known to differ. One region cache is shared across every pair in a run, so each
 * region file is loaded at most once per path. The result also lists, for each group, outside maps
 * that were never proven different from any member.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace ElteVel {

public class TerrainResult {
  public long Compared, Equal, HeightClose;
  public int Chunks;
  public bool Informative;  // is there any terrain worth comparing
  /// <summary>
  /// Share of compared pixels whose biome matched, rounded to three places. For example, 900 equal
  /// out of 1000 gives 0.9, and nothing compared gives 0.
  /// </summary>
  public double Match { get { return Compared == 0 ? 0 : Math.Round(Equal / (double)Compared, 3); } }
}

public class PairResult {
  public MapEntry A, B;
  public Verdict Verdict;
  public string Why;
  public TerrainResult Terrain;
}

/// <summary>
/// Maybe holds maps outside the group that have a pair result with every member and no Different
/// verdict among them.
/// </summary>
public class MapGroup {
  public string Title;
  public List<MapEntry> Maps = new List<MapEntry>();
  public List<MapEntry> Maybe = new List<MapEntry>();
}

public class GroupResult {
  public List<MapGroup> Groups = new List<MapGroup>();
  public List<PairResult> Pairs = new List<PairResult>();

  /// <summary>
  /// Linear search in either order. Returns null for two maps that were never judged, such as when
  /// one was filtered out by Run.
  /// </summary>
  public PairResult Pair(MapEntry a, MapEntry b) {
    return Pairs.FirstOrDefault(p => (p.A == a && p.B == b) || (p.A == b && p.B == a));
  }
}

public static class Grouper {
  /// <summary>
  /// Land matches strictly between 0.60 and 0.90 are left as Maybe, not decided either way.
  /// </summary>
  public const double Agree = 0.90;     // at or above this and they are the same
  public const double Disagree = 0.60;  // at or below this and they are not
  public const int MinChunks = 4;       // tiles in common needed to trust a number
  public const int MaxRegions = 16;     // most regions read per pair

  public static GroupResult Run(List<MapEntry> all) {
    // Singleplayer maps and maps with no explored areas are never judged or grouped.
    var maps = all.Where(m => !m.Singleplayer && m.Areas > 0).ToList();
    var res = new GroupResult();
    var cache = new Dictionary<string, Region>(StringComparer.OrdinalIgnoreCase);

    // Each unordered pair is judged once, so 5 maps give 10 pairs.
    for (int i = 0; i < maps.Count; i++)
      for (int j = i + 1; j < maps.Count; j++)
        res.Pairs.Add(Judge(maps[i], maps[j], cache));

    // Union-find over the decisions, but only merge when it does not force
    // a link against someone we know is different.
    var groupOf = new Dictionary<MapEntry, List<MapEntry>>();
    foreach (var m in maps) groupOf[m] = new List<MapEntry> { m };

    // Highest land match is merged first, so when merges conflict the stronger evidence wins.
    foreach (var p in res.Pairs.Where(p => p.Verdict == Verdict.Same)
                               .OrderByDescending(p => p.Terrain.Match)) {
      var ga = groupOf[p.A]; var gb = groupOf[p.B];
      if (ga == gb) continue;
      // A merge is blocked if any cross pair is Different or unjudged. Maybe pairs do not block
      // it. If A and B are Same, B and C are Same, and A and C are Different, then after A and B
      // merge, C cannot join them.
      bool conflict = ga.Any(x => gb.Any(y => {
        var q = res.Pair(x, y);
        return q == null || q.Verdict == Verdict.Different;
      }));
      if (!conflict) {
        ga.AddRange(gb);
        // Every moved member is repointed at the surviving list, so groupOf values stay shared by
        // reference and Distinct below sees each group once.
        foreach (var m in gb) groupOf[m] = ga;
      }
    }

    foreach (var list in groupOf.Values.Distinct()) {
      var g = new MapGroup { Maps = list.OrderByDescending(m => m.Newest).ToList() };
      g.Title = TitleFor(g.Maps);
      // Worth a look: not proven apart from anything here.
      foreach (var other in maps.Where(m => !list.Contains(m))) {
        if (list.All(x => { var p = res.Pair(x, other); return p != null && p.Verdict != Verdict.Different; }))
          g.Maybe.Add(other);
      }
      res.Groups.Add(g);
    }
    // Larger groups come first, and ties go to the group with the most recently updated map.
    res.Groups = res.Groups.OrderByDescending(g => g.Maps.Count)
                           .ThenByDescending(g => g.Maps.Max(m => m.Newest)).ToList();
    return res;
  }

  /// <summary>
  /// Picks the most common non-IP display name, ignoring case. Ties go to the name seen first,
  /// which is the newest map since groups are sorted that way. If every name is an IP, the first
  /// name is used.
  /// </summary>
  public static string TitleFor(List<MapEntry> maps) {
    var names = maps.Select(m => m.Display).ToList();
    var hostname = names.Where(n => !IsIp(n)).GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
                        .OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault();
    return hostname ?? names.First();
  }

  public static bool IsIp(string s) {
    IPAddress a;
    string host = s.Split(':')[0];
    return IPAddress.TryParse(host, out a) || s.Count(c => c == ':') > 1;
  }

  // The whole decision in one place.
  public static PairResult Judge(MapEntry a, MapEntry b, Dictionary<string, Region> cache) {
    // Checks run in order: differing world ids decide Different before any land is considered.
    // Same needs both an equal id and a land match of at least 0.90, so a map without an id can
    // never be Same.
    var p = new PairResult { A = a, B = b, Terrain = Terrain(a, b, cache) };
    bool bothId = !string.IsNullOrEmpty(a.WorldId) && !string.IsNullOrEmpty(b.WorldId);
    bool sameId = bothId && a.WorldId == b.WorldId;
    var t = p.Terrain;
    // Not enough tiles and one biome gives no real number, so treat as no answer.
    bool haveTerrain = t.Informative && t.Chunks >= MinChunks;

    if (bothId && !sameId) {
      p.Verdict = Verdict.Different;
      p.Why = "different world fingerprints";
    } else if (haveTerrain && t.Match <= Disagree) {
      p.Verdict = Verdict.Different;
      p.Why = "the land does not match (" + Pct(t.Match) + " the same)";
    } else if (sameId && haveTerrain && t.Match >= Agree) {
      p.Verdict = Verdict.Same;
      p.Why = "same world fingerprint and the land matches (" + Pct(t.Match)
            + " the same over " + Util.Plural(t.Chunks, "tile", "tiles") + ")";
    } else {
      p.Verdict = Verdict.Maybe;
      var bits = new List<string>();
      // Says "either" when both ids are missing and "one" when only one is.
      if (!bothId) bits.Add("no world fingerprint on " + (string.IsNullOrEmpty(a.WorldId) && string.IsNullOrEmpty(b.WorldId) ? "either" : "one") + " side");
      else bits.Add("same world fingerprint");
      if (!haveTerrain)
        bits.Add(t.Chunks == 0 ? "no explored land in common"
               : !t.Informative ? "flat or one-biome land, can't tell"
               : "too little land in common");
      else bits.Add("land " + Pct(t.Match) + " the same");
      p.Why = string.Join("; ", bits);
    }
    return p;
  }

  /// <summary>
  /// Rounds a 0–1 share to a whole percent, so 0.873 becomes "87%".
  /// </summary>
  static string Pct(double m) { return (Math.Round(m * 100)) + "%"; }

  /// <summary>
  /// Compares dimensions with the same folder name on both maps, starting with the "null" folder.
  /// Each side uses its first map that the mod uses and that has areas. Only region files present
  /// on both sides are read, in name order, with at most MaxRegions region pairs across all
  /// dimensions.
  /// </summary>
  public static TerrainResult Terrain(MapEntry a, MapEntry b, Dictionary<string, Region> cache) {
    var r = new TerrainResult();
    var uniq = new HashSet<string>();
    var heights = new HashSet<int>();
    int regionsRead = 0;
    foreach (DimEntry da in a.Dims.OrderBy(d => d.Folder == "null" ? 0 : 1)) {
      DimEntry db = b.Dims.FirstOrDefault(d => d.Folder == da.Folder);
      if (db == null) continue;
      MwEntry ma = da.Maps.FirstOrDefault(m => m.UsedByXaero && m.Areas > 0);
      MwEntry mb = db.Maps.FirstOrDefault(m => m.UsedByXaero && m.Areas > 0);
      if (ma == null || mb == null) continue;
      // Regions explored on both sides, since that is all the comparison is over.
      var shared = ma.AreaFiles.Select(Path.GetFileName)
        .Intersect(mb.AreaFiles.Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase)
        .OrderBy(n => n).ToList();
      foreach (string name in shared) {
        if (regionsRead >= MaxRegions) break;
        Region ra = Load(Path.Combine(ma.Path, name), cache);
        Region rb = Load(Path.Combine(mb.Path, name), cache);
        if (ra == null || rb == null) continue;
        regionsRead++;
        foreach (var kv in ra.Tiles) {
          Chunk[] other;
          if (!rb.Tiles.TryGetValue(kv.Key, out other)) continue;
          // Only tiles explored by both sides.
          for (int n = 0; n < 16; n++) {
            Chunk x = kv.Value[n], y = other[n];
            if (x == null || y == null) continue;
            r.Chunks++;
            for (int i = 0; i < 256; i++) {
              Pixel p = x.Pixels[i], q = y.Pixels[i];
              r.Compared++;
              if (p.Biome == q.Biome) r.Equal++;
              if (Math.Abs(p.Height - q.Height) <= 2) r.HeightClose++;
              // Variety is sampled from map a's pixels only and stops growing once three biomes or
              // four heights have been seen, which is all Informative needs.
              if (uniq.Count < 3) uniq.Add(p.Biome);
              if (heights.Count < 4) heights.Add(p.Height);
            }
          }
        }
      }
      if (regionsRead >= MaxRegions) break;
    }
    // Land counts as informative with more than one biome or four distinct heights.
    r.Informative = uniq.Count > 1 || heights.Count > 3;
    return r;
  }

  /// <summary>
  /// Failed loads are cached as null, so a bad file is tried only once per path, with paths
  /// compared case-insensitively.
  /// </summary>
  static Region Load(string path, Dictionary<string, Region> cache) {
    Region r;
    if (cache.TryGetValue(path, out r)) return r;
    try { r = Region.Load(path); } catch { r = null; }
    cache[path] = r;
    return r;
  }
}

public class PackInfo {
  public string File;
  public string Saved;
  public string Tool;
  public long Bytes;
  public List<Dictionary<string, object>> Maps = new List<Dictionary<string, object>>();
}

}
