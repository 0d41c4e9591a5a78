using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteVel
{
    // these are the things the scan finds.  Xaero splits a map up: a folder for the
    // server or world, a folder per dimension, a folder per multi-world, and then the
    // area files that make up the map.
    public class GameCopy
    {
        public string Name;
        public string Launcher;       // the launcher the copy belongs to, or "Map Pack"
        public string GameDir;        // .minecraft
        public string McVersion;
        public string Loader;
        public string Source;
        public bool ReadOnly;         // a saved set of maps - never the game folders
        /// <summary>
        /// MinValue means no time is known.
        /// </summary>
        public DateTime LastPlayed = DateTime.MinValue;
        public List<MapEntry> Maps = new List<MapEntry>();
        public List<string> Notes = new List<string>();

        public override string ToString() { return Name; }
    }

    public class MwEntry
    {
        public string Folder;         // the multi-world folder, or "" for the dimension folder itself
        public string Path;
        public string Display;
        public int Areas;             // *_*.zip files at the top of the folder
        public int CaveAreas;
        public int Caches;            // files in the cache folders
        public bool UsedByXaero = true;   // false for the multi-world folders the game no longer uses
        public DateTime Newest = DateTime.MinValue;
        public Dictionary<string, int> Versions = new Dictionary<string, int>();   // region file version -> count
        public List<string> AreaFiles = new List<string>();   // full paths, for the preview
        public List<string> CaveFiles = new List<string>();   // caves\<band>\x_z.zip, for the preview
    }

    public class DimEntry
    {
        public string Folder;
        public string Plain;          // Overworld, Nether, The End or a modded name
        public string TypeId;         // from dimension_config.txt
        public List<MwEntry> Maps = new List<MwEntry>();
    }

    public class Waypoint
    {
        public string Dim;
        public string File;
        public string Line;           // the line exactly as it is in the file
        public string Name;
        public int X, Y, Z;
    }

    public class MapEntry
    {
        public GameCopy Owner;
        public string Folder;         // the world-map folder name
        public string Display;        // what Xaero's menu shows
        public string WorldMapPath;
        public string MinimapPath;
        public bool Singleplayer;
        public string WorldId;
        public List<DimEntry> Dims = new List<DimEntry>();
        public List<Waypoint> Waypoints = new List<Waypoint>();

        // "current": world map and minimap under xaero\world-map and xaero\minimap.
        // "old": world map under XaeroWorldMap, waypoints under XaeroWaypoints.  Never mixed.
        public string Layout = "current";

        /// <summary>
        /// Game folder, layout and map folder joined by '|', so the same folder under the "current"
        /// and "old" layouts gives two keys. With no Owner the first part is empty.
        /// </summary>
        public string Key { get { return (Owner == null ? "" : Owner.GameDir) + "|" + Layout + "|" + Folder; } }

        /// <summary>
        /// Multi-worlds the game no longer uses are left out of both counts; Save relies on this to
        /// skip maps with nothing live in them.
        /// </summary>
        public int Areas { get { return Dims.Sum(d => d.Maps.Where(m => m.UsedByXaero).Sum(m => m.Areas)); } }
        public int CaveAreas { get { return Dims.Sum(d => d.Maps.Where(m => m.UsedByXaero).Sum(m => m.CaveAreas)); } }
        /// <summary>
        /// MinValue when no multi-world has a dated file.
        /// </summary>
        public DateTime Newest
        {
            get
            {
                DateTime d = DateTime.MinValue;
                foreach (DimEntry dim in Dims)
                    foreach (MwEntry m in dim.Maps)
                        if (m.Newest > d) d = m.Newest;
                return d;
            }
        }
        /// <summary>
        /// Exactly the multi-worlds Areas and CaveAreas leave out.
        /// </summary>
        public IEnumerable<MwEntry> Orphans
        {
            get { return Dims.SelectMany(d => d.Maps.Where(m => !m.UsedByXaero)); }
        }
        /// <summary>
        /// Null for singleplayer worlds.
        /// </summary>
        public string Address { get { return Singleplayer ? null : Display; } }   // the multi-player folder name is the server address
    }
}
