/*
 * Keeps the world's blocks as 16 by 16 columns around a focus: they are made on worker threads and
 * meshed, edited and saved on the main thread. Update replans a disc of wanted columns whenever
 * the focus column or the view distance changes. It hands their keys to the workers through _queue
 * under _lock and takes finished columns from _done. Workers fill each column from saved edits or
 * from the generator, then summarise it with Scan. Set carries every edit: it keeps the summaries
 * current, marks the column and its edge neighbours for remeshing, and tells Signal and the
 * Changed subscribers. Edited columns are written out when saved or dropped, and are read back
 * before the generator is used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Stratum.Core;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Stratum.Game
{
    /// <summary>
    /// The blocks of the world: columns 16 by 16 and 256 high, made around the focus on worker threads
    /// (nearest first) and dropped when far, each drawn as one mesh of its visible faces. Edited columns
    /// are kept in the world's folder and read back instead of being made again.
    /// </summary>
    public sealed class VoxelWorld : MonoBehaviour
    {
        public WorldGen Gen { get; private set; }
        public Signal Signal { get; private set; }
        public Growth Growth { get; private set; }
        /// <summary>
        /// Raised by Set after every real change, with the world x, y, z, the old id and the new
        /// id; a write that changes nothing raises nothing.
        /// </summary>
        public event Action<int, int, int, byte, byte> Changed;

        /// <summary>What the columns are kept around: the player.</summary>
        public Transform Focus;
        /// <summary>How far columns are drawn, in columns.</summary>
        public int ViewDistance = 10;
        /// <summary>
        /// LoadedChunks counts columns made and stored; PendingJobs counts those handed to the
        /// workers and not yet collected by Update.
        /// </summary>
        public int LoadedChunks => _cols.Count;
        public int PendingJobs => _asked.Count;

        /// <summary>
        /// One 16 by 16 column: its blocks in B, indexed x &lt;&lt; 12 | z &lt;&lt; 8 | y (as Scan
        /// and the plant ticks decode it), plus summaries that Scan builds once and Set keeps up to
        /// date.
        /// </summary>
        sealed class Column
        {
            /// <summary>
            /// Top only ever rises, so it bounds the highest non-air block from above rather than
            /// naming it exactly.
            /// </summary>
            public int X, Z, Top;
            public readonly int[] Lights = new int[16];           // blocks giving light, by 16-high section
            public byte[] B = new byte[WorldGen.Size];
            public readonly int[] Sky = new int[256];             // the highest opaque block of each x,z (-1: none)
            public readonly HashSet<int> Plants = new HashSet<int>();
            /// <summary>
            /// Unsaved means edits not yet written out; Dirty means the mesh must be rebuilt. Set
            /// marks both.
            /// </summary>
            public bool Unsaved, Dirty;
            public Mesh Mesh;
            public GameObject Go;

            /// <summary>
            /// Runs on a worker thread before the column is handed to the main thread. It only adds
            /// to Top, Lights and Plants, so it suits a fresh Column.
            /// </summary>
            public void Scan()
            {
                for (int s = 0; s < 256; s++)
                {
                    Sky[s] = -1;
                    // Walks each x,z stack from the top down. s << 8 | y is the same index B uses,
                    // and the first opaque block met gives the sky height.
                    for (int y = WorldGen.Height - 1, i = s << 8 | y; y >= 0; y--, i--)
                    {
                        if (B[i] == 0) continue;
                        var d = Blocks.Get(B[i]);
                        Top = Math.Max(Top, y);
                        if (Sky[s] < 0 && d.Opaque) Sky[s] = y;
                        if (d.Light > 0) Lights[y >> 4]++;
                        // Each growing block's index is kept so that the once-a-second tick visits
                        // only these.
                        if (Growth.Grows(B[i])) Plants.Add(i);
                    }
                }
            }
        }

        /// <summary>
        /// Made columns, by packed column key.
        /// </summary>
        readonly Dictionary<long, Column> _cols = new Dictionary<long, Column>();
        readonly HashSet<long> _asked = new HashSet<long>();       // handed to the workers, not back yet
        /// <summary>
        /// Guards _queue, _asked, _done, _kept and _stop, and is the monitor the workers wait on.
        /// </summary>
        readonly object _lock = new object();
        readonly List<long> _queue = new List<long>();             // farthest first: workers take from the end
        /// <summary>
        /// Columns the workers have finished, waiting for Update to collect them.
        /// </summary>
        readonly List<Column> _done = new List<Column>();
        readonly Dictionary<long, byte[]> _kept = new Dictionary<long, byte[]>();   // edits of dropped columns with no folder
        string _folder;
        Material _material;
        /// <summary>
        /// _planned forces a plan on the first Update; _fx, _fz and _vd are the focus column and
        /// view distance the current plan was made for.
        /// </summary>
        bool _stop, _planned;
        int _fx, _fz, _vd;
        /// <summary>
        /// Seconds gathered toward the next growth tick.
        /// </summary>
        float _grow;
        /// <summary>
        /// The column the last Col lookup found, so repeated nearby reads skip the dictionary.
        /// </summary>
        Column _last;

        /// <summary>
        /// cz goes through uint so that a negative value doesn't sign-extend over cx. Example: cx 1
        /// and cz -1 give 0x00000001FFFFFFFF, and (int)(k &gt;&gt; 32) and (int)k read back 1 and
        /// -1.
        /// </summary>
        static long K(int cx, int cz) => (long)cx << 32 | (uint)cz;

        /// <summary>A world grown from seed; edits are kept in folder/chunks (or only in memory with no folder).</summary>
        public static VoxelWorld Create(int seed, string folder)
        {
            BlockTextures.Build();
            var w = new GameObject("World").AddComponent<VoxelWorld>();
            w.Gen = new WorldGen(seed);
            w._folder = folder;
            w.Signal = new Signal(w.Get, w.Set);
            w.Growth = new Growth(w.Get, w.Set, seed);
            w._material = new Material(Shader.Find("Stratum/Terrain"));
            w._material.SetTexture("_Albedo", BlockTextures.Albedo);
            w._material.SetTexture("_Normal", BlockTextures.Normal);
            // One worker per core less one, and at least one; being background threads, they don't
            // keep the process alive.
            for (int i = 0; i < Math.Max(1, Environment.ProcessorCount - 1); i++)
                new Thread(w.Work) { IsBackground = true, Name = "World columns" }.Start();
            return w;
        }

        void OnDestroy()
        {
            // Setting _stop and pulsing wakes every waiting worker, so each one returns.
            lock (_lock) { _stop = true; Monitor.PulseAll(_lock); }
        }

        Column Col(int cx, int cz)
        {
            // Drop clears this cache, so it never hands back a removed column.
            if (_last != null && _last.X == cx && _last.Z == cz) return _last;
            return _cols.TryGetValue(K(cx, cz), out var c) ? _last = c : null;
        }

        /// <summary>
        /// (uint)y rejects negative heights as well as those at or above the top; any cell in an
        /// unmade column reads as air.
        /// </summary>
        public byte Get(int x, int y, int z) =>
            (uint)y < WorldGen.Height && Col(x >> 4, z >> 4) is { } c ? c.B[WorldGen.At(x & 15, y, z & 15)] : Blocks.Air;

        public bool IsReady(int x, int z) => Col(x >> 4, z >> 4) != null;

        public void Set(int x, int y, int z, byte id)
        {
            // Writes outside the height or into an unmade column are ignored.
            if ((uint)y >= WorldGen.Height || !(Col(x >> 4, z >> 4) is { } c)) return;
            int lx = x & 15, lz = z & 15, i = WorldGen.At(lx, y, lz), s = lx << 4 | lz;
            byte old = c.B[i];
            // An unchanged block returns early: nothing is marked and no event fires.
            if (old == id) return;
            c.B[i] = id;
            c.Unsaved = c.Dirty = true;
            var d = Blocks.Get(id);
            if (id != Blocks.Air) c.Top = Math.Max(c.Top, y);
            // Lights counts light-giving blocks per 16-high section: +1 when one arrives, -1 when
            // one leaves, 0 when a light replaces a light.
            c.Lights[y >> 4] += (d.Light > 0 ? 1 : 0) - (Blocks.Get(old).Light > 0 ? 1 : 0);
            // An opaque block above the current sky height becomes the new height. Clearing the
            // block at that height walks down to the next opaque block, or to -1 if there is none.
            if (d.Opaque && y > c.Sky[s]) c.Sky[s] = y;
            else if (!d.Opaque && y == c.Sky[s]) while (--c.Sky[s] >= 0 && !Blocks.Get(c.B[(s << 8) + c.Sky[s]]).Opaque) { }
            if (Growth.Grows(id)) c.Plants.Add(i); else c.Plants.Remove(i);
            // a face on the edge belongs to the neighbour's mesh too
            if (lx == 0 && Col(c.X - 1, c.Z) is { } w) w.Dirty = true;
            if (lx == 15 && Col(c.X + 1, c.Z) is { } e) e.Dirty = true;
            if (lz == 0 && Col(c.X, c.Z - 1) is { } so) so.Dirty = true;
            if (lz == 15 && Col(c.X, c.Z + 1) is { } n) n.Dirty = true;
            // Signal hears of the change before the Changed subscribers do.
            Signal.Touch(x, y, z);
            Changed?.Invoke(x, y, z, old, id);
        }

        /// <summary>The highest block that is not air, false where the column is not made.</summary>
        public bool Top(int x, int z, out int h, out byte id)
        {
            h = 0; id = 0;
            if (!(Col(x >> 4, z >> 4) is { } c)) return false;
            int i0 = WorldGen.At(x & 15, 0, z & 15);
            // Steps down from Top past air; a stack of only air stops at 0 and gives h 0 with id
            // 0.
            for (h = c.Top; h > 0 && c.B[i0 + h] == 0; h--) { }
            id = c.B[i0 + h];
            return true;
        }

        readonly Queue<(int x, int y, int z, int d)> _bfs = new Queue<(int, int, int, int)>();
        /// <summary>
        /// Reused by every LightAt call rather than allocated afresh.
        /// </summary>
        readonly HashSet<(int, int, int)> _seen = new HashSet<(int, int, int)>();

        /// <summary>Sky and block light at a cell, 0 to 1: 15 steps through open cells from the open sky
        /// or from a light, less one for each step. False where the column is not made.</summary>
        public bool LightAt(int x, int y, int z, out float sky, out float block)
        {
            sky = block = 0;
            if (!IsReady(x, z)) return false;
            // Above the world is open sky; below it is dark.
            if (y >= WorldGen.Height) { sky = 1; return true; }
            if (y < 0) return true;
            bool lights = false;   // no light within reach: the search can stop at the sky
            // The 3 by 3 columns around the cell cover everything within 14 steps; any light in
            // the sections spanning y - 14 to y + 14 sets lights.
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if (Col((x >> 4) + dx, (z >> 4) + dz) is { } c)
                        for (int k = Math.Max(0, y - 14) >> 4; k <= Math.Min(WorldGen.Height - 1, y + 14) >> 4; k++) lights |= c.Lights[k] > 0;
            int s = -1, bl = 0;
            _bfs.Clear(); _seen.Clear();
            _bfs.Enqueue((x, y, z, 0)); _seen.Add((x, y, z));
            // Breadth first, so each cell's d is its fewest steps from the start.
            while (_bfs.Count > 0)
            {
                var (cx, cy, cz, d) = _bfs.Dequeue();
                var c = Col(cx >> 4, cz >> 4);
                var def = Blocks.Get(c.B[WorldGen.At(cx & 15, cy, cz & 15)]);
                // The first cell reached above its stack's sky height gives the sky level, 15 less
                // its distance; a start in open sky gives 15.
                if (s < 0 && cy > c.Sky[(cx & 15) << 4 | (cz & 15)]) s = 15 - d;
                // Example: a lamp of light 15 two steps away gives 13, so block comes out at
                // 13/15.
                bl = Math.Max(bl, def.Light - d);
                // Stops once the sky is known and either no light is near or the remaining reach
                // 15 - d is no more than the block light already found.
                if (s >= 0 && (!lights || 15 - d <= bl)) break;
                // Nothing spreads past 14 steps, and an opaque cell other than the start is
                // counted but not passed through.
                if (d >= 14 || def.Opaque && d > 0) continue;     // light comes out of a lamp, not through it
                for (int i = 0; i < 6; i++)
                {
                    int nx = cx + (i == 0 ? 1 : i == 1 ? -1 : 0), ny = cy + (i == 2 ? 1 : i == 3 ? -1 : 0), nz = cz + (i == 4 ? 1 : i == 5 ? -1 : 0);
                    // Each cell is queued at most once; cells outside the height or in unmade
                    // columns are skipped, so every dequeued cell has a column.
                    if ((uint)ny >= WorldGen.Height || !IsReady(nx, nz) || !_seen.Add((nx, ny, nz))) continue;
                    var n = Blocks.Get(Get(nx, ny, nz));
                    // Open cells are walked into, and opaque blocks that give light are visited so
                    // that their light counts; other opaque blocks are not queued.
                    if (!n.Opaque || n.Light > 0) _bfs.Enqueue((nx, ny, nz, d + 1));
                }
            }
            // If no open sky was reached, s stays -1 and sky is 0.
            sky = Math.Max(0, s) / 15f; block = bl / 15f;
            return true;
        }

        /// <summary>How much of the ground within radius columns of at is made and drawn, 0 to 1 (the loading screen).</summary>
        public float Progress(Vector3 at, int radius)
        {
            int cx = Mathf.FloorToInt(at.x) >> 4, cz = Mathf.FloorToInt(at.z) >> 4, n = 0, ready = 0;
            for (int dx = -radius; dx <= radius; dx++)
                for (int dz = -radius; dz <= radius; dz++)
                    if (dx * dx + dz * dz <= radius * radius) { n++; if (Col(cx + dx, cz + dz) is { Mesh: not null }) ready++; }
            // The centre column is always inside the circle, so n is at least 1 whenever radius is
            // 0 or more.
            return ready / (float)n;
        }

        /// <summary>Writes every column edited since it was last written.</summary>
        public void Save()
        {
            // A column whose write fails stays Unsaved and is tried again on the next Save or
            // Drop.
            foreach (var c in _cols.Values) if (c.Unsaved) Write(c);
        }

        /// <summary>
        /// The file is named from the two halves of the key, as cx_cz.bin.
        /// </summary>
        string PathOf(long k) => Path.Combine(_folder, "chunks", $"{(int)(k >> 32)}_{(int)k}.bin");

        void Write(Column c)
        {
            // Unsaved is cleared first and set back only if the write throws.
            c.Unsaved = false;
            // With no folder, the column's own block array is kept under the lock for Read to copy
            // from, so later edits to that array show in _kept as well.
            if (_folder == null) { lock (_lock) _kept[K(c.X, c.Z)] = c.B; return; }
            try
            {
                Directory.CreateDirectory(Path.Combine(_folder, "chunks"));
                // File.Create replaces any earlier file; the raw block array is gzipped at the
                // fastest level.
                using var f = new GZipStream(File.Create(PathOf(K(c.X, c.Z))), CompressionLevel.Fastest);
                f.Write(c.B);
            }
            catch (Exception e) { c.Unsaved = true; Debug.LogWarning("could not save a column: " + e.Message); }
        }

        bool Read(long k, byte[] into)
        {
            // Kept blocks are copied into the new column's array, so the two don't share storage.
            lock (_lock) if (_kept.TryGetValue(k, out var kept)) { kept.CopyTo(into, 0); return true; }
            if (_folder == null || !File.Exists(PathOf(k))) return false;
            try
            {
                using var f = new GZipStream(File.OpenRead(PathOf(k)), CompressionMode.Decompress);
                // ReadExactly throws on a short file; that lands in the catch, and the column is
                // made from the seed instead.
                f.ReadExactly(into);
                return true;
            }
            catch (Exception e) { Debug.LogWarning("column unreadable, made again: " + e.Message); return false; }
        }

        void Work()
        {
            while (true)
            {
                long k;
                lock (_lock)
                {
                    while (_queue.Count == 0 && !_stop) Monitor.Wait(_lock);
                    // A stop request wins even while work is queued.
                    if (_stop) return;
                    // The queue is sorted farthest first, so the end holds the nearest column
                    // still wanted.
                    k = _queue[^1];
                    _queue.RemoveAt(_queue.Count - 1);
                }
                var c = new Column { X = (int)(k >> 32), Z = (int)k };
                // Saved edits come first; a column never written is generated from the seed.
                if (!Read(k, c.B)) Gen.Column(c.X, c.Z, c.B);
                // Making and scanning happen outside the lock, so the workers run in parallel.
                c.Scan();
                lock (_lock) _done.Add(c);
            }
        }

        void Update()
        {
            var f = Focus != null ? Focus.position : Vector3.zero;
            // Columns are made one ring past the view distance, so every drawn column has its four
            // neighbours for meshing.
            int fx = Mathf.FloorToInt(f.x) >> 4, fz = Mathf.FloorToInt(f.z) >> 4, r = ViewDistance + 1;
            // Replans only on the first frame, when the focus crosses into another column, or when
            // the view distance changes.
            if (!_planned || fx != _fx || fz != _fz || ViewDistance != _vd)
            {
                _planned = true; _fx = fx; _fz = fz; _vd = ViewDistance;
                // Columns are dropped only past r + 2, two rings beyond what is loaded, so walking
                // back and forth over a border doesn't drop and remake them.
                foreach (var c in _cols.Values.ToList()) if (Far(c.X, c.Z, r + 2)) Drop(c);
                lock (_lock)
                {
                    // Keys still waiting are forgotten and the queue is rebuilt for the new focus;
                    // keys a worker is already making stay in _asked and are not queued twice.
                    foreach (var k in _queue) _asked.Remove(k);
                    _queue.Clear();
                    // A disc of radius r around the focus column, skipping columns already made or
                    // already asked for.
                    for (int dx = -r; dx <= r; dx++)
                        for (int dz = -r; dz <= r; dz++)
                            if (dx * dx + dz * dz <= r * r && !_cols.ContainsKey(K(fx + dx, fz + dz)) && _asked.Add(K(fx + dx, fz + dz))) _queue.Add(K(fx + dx, fz + dz));
                    // Farthest first, because the workers take from the end.
                    _queue.Sort((a, b) => Dist(b).CompareTo(Dist(a)));
                    Monitor.PulseAll(_lock);
                }
            }
            lock (_lock)
            {
                foreach (var c in _done)
                {
                    // A column that comes back after the focus has moved too far away is thrown
                    // away, not stored.
                    _asked.Remove(K(c.X, c.Z));
                    if (!Far(c.X, c.Z, r + 2)) _cols[K(c.X, c.Z)] = c;
                }
                _done.Clear();
            }

            // meshes on this thread, as the engine wants: edited ones first, then the nearest, a few milliseconds a frame
            var todo = _cols.Values.Where(c => (c.Mesh == null || c.Dirty) && !Far(c.X, c.Z, ViewDistance)
                && Col(c.X + 1, c.Z) != null && Col(c.X - 1, c.Z) != null && Col(c.X, c.Z + 1) != null && Col(c.X, c.Z - 1) != null)
                .OrderBy(c => c.Mesh == null).ThenBy(c => Dist(K(c.X, c.Z))).ToList();
            // Only columns within view whose four neighbours are made get meshed, since Near reads
            // across the edges. Ordering on Mesh == null puts already-meshed, edited columns first
            // (false sorts before true), then the nearest.
            var clock = Stopwatch.StartNew();
            // The clock is checked before each build, so at least one column is meshed per frame
            // when any is waiting, and the budget can overrun by one build.
            foreach (var c in todo) { if (clock.ElapsedMilliseconds > 8) break; Build(c); }

            // a server grows its own; a world of this machine takes random ticks about once a second
            if (_folder != null && (_grow += Time.deltaTime) >= 1f)
            {
                _grow = 0;
                // Copies of the columns and plant sets are walked because a tick can Set blocks,
                // which changes Plants. The index decodes as x = i >> 12, z = i >> 8 & 15, y = i &
                // 255.
                foreach (var c in _cols.Values.ToList())
                    foreach (int i in c.Plants.ToArray()) Growth.Tick(c.X * 16 + (i >> 12), i & 255, c.Z * 16 + (i >> 8 & 15));
            }
        }

        /// <summary>
        /// Squared distance from the focus column of the last plan, used for sorting.
        /// </summary>
        int Dist(long k) { int dx = (int)(k >> 32) - _fx, dz = (int)k - _fz; return dx * dx + dz * dz; }
        /// <summary>
        /// The test is strict: a column exactly r away still counts as near.
        /// </summary>
        bool Far(int cx, int cz, int r) => (cx - _fx) * (cx - _fx) + (cz - _fz) * (cz - _fz) > r * r;

        void Drop(Column c)
        {
            if (c.Unsaved) Write(c);
            if (c.Unsaved) return;   // not written: it stays, and is tried again when next dropped or saved
            // The mesh is destroyed on its own, since destroying the GameObject doesn't free a
            // mesh made in code.
            if (c.Go != null) { Destroy(c.Go); Destroy(c.Mesh); }
            _cols.Remove(K(c.X, c.Z));
            if (_last == c) _last = null;
        }

        // ---- meshing
        static readonly List<Vector3> _v = new List<Vector3>(), _n = new List<Vector3>(), _uv = new List<Vector3>();
        /// <summary>
        /// Buffers shared by every Build and cleared at its start; columns are built one at a time
        /// on the main thread.
        /// </summary>
        static readonly List<int> _t = new List<int>();
        // each face: its normal, its corner and the two edges from it, clockwise as seen from outside (+x -x +y -y +z -z)
        static readonly Vector3[] FN = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        /// <summary>
        /// Example for +y (f 2): corner (0,1,0) with edges right and forward gives the corners
        /// (0,1,0), (0,1,1), (1,1,1), (1,1,0).
        /// </summary>
        static readonly Vector3[] FO = { new Vector3(1, 0, 0), new Vector3(0, 0, 1), new Vector3(0, 1, 0), Vector3.zero, new Vector3(1, 0, 1), Vector3.zero };
        static readonly Vector3[] FA = { Vector3.forward, Vector3.back, Vector3.right, Vector3.forward, Vector3.left, Vector3.right };
        static readonly Vector3[] FB = { Vector3.up, Vector3.up, Vector3.forward, Vector3.right, Vector3.up, Vector3.up };
        /// <summary>
        /// Facings 0 to 3 map to the faces -z, -x, +z, +x.
        /// </summary>
        static readonly int[] FrontFace = { 5, 1, 4, 0 };          // a front looks toward -z turned by its facing
        /// <summary>
        /// The four corner UVs in the order Quad adds its corners; turn shifts which UV each corner
        /// gets, rotating the texture by quarter turns.
        /// </summary>
        static readonly Vector2[] UV = { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };

        static void Quad(Vector3 p, Vector3 a, Vector3 b, Vector3 n, Tex tex, int turn = 0, bool both = false)
        {
            int s = _v.Count;
            // The corners p, p+b, p+a+b, p+a make the triangles 0-1-2 and 0-2-3.
            _v.Add(p); _v.Add(p + b); _v.Add(p + a + b); _v.Add(p + a);
            // The texture's number rides in the third UV coordinate.
            for (int k = 0; k < 4; k++) { _n.Add(n); var uv = UV[(k + turn) & 3]; _uv.Add(new Vector3(uv.x, uv.y, (int)tex)); }
            _t.Add(s); _t.Add(s + 1); _t.Add(s + 2); _t.Add(s); _t.Add(s + 2); _t.Add(s + 3);
            // The back side is a second quad that starts from the far corner, runs along -a and
            // has its normal flipped, so its winding faces the other way.
            if (both) Quad(p + a, -a, b, -n, tex, turn);
        }

        /// <summary>
        /// Below the world reads as bedrock and above it as air. An x or z outside 0 to 15 reads
        /// the neighbour, with x &gt;&gt; 4 giving -1 for -1 and 1 for 16; that neighbour must be
        /// made, which Update checks before building.
        /// </summary>
        byte Near(Column c, int x, int y, int z) =>
            y < 0 ? Blocks.Bedrock : y >= WorldGen.Height ? Blocks.Air
            : (uint)x < 16 && (uint)z < 16 ? c.B[WorldGen.At(x, y, z)] : Col(c.X + (x >> 4), c.Z + (z >> 4)).B[WorldGen.At(x & 15, y, z & 15)];

        void Build(Column c)
        {
            // Dirty is cleared before building, so an edit made later marks it again.
            c.Dirty = false;
            _v.Clear(); _n.Clear(); _uv.Clear(); _t.Clear();
            // Only heights up to Top are walked, since nothing above it is non-air.
            for (int x = 0; x < 16; x++)
                for (int z = 0; z < 16; z++)
                    for (int y = 0, i = WorldGen.At(x, 0, z); y <= c.Top; y++, i++)
                    {
                        byte b = c.B[i];
                        if (b == Blocks.Air) continue;
                        var d = Blocks.Get(b);
                        var p = new Vector3(x, y, z);
                        switch (d.Shape)
                        {
                            case Shape.Cube: case Shape.Low:
                                float h = d.Shape == Shape.Low ? 0.5f : 1f;
                                for (int f = 0; f < 6; f++)
                                {
                                    byte o = Near(c, x + (int)FN[f].x, y + (int)FN[f].y, z + (int)FN[f].z);
                                    // A face hidden by the same block or by an opaque neighbour is
                                    // skipped, except the top of a low block, which sits at half
                                    // height and stays visible.
                                    if (o == b || Blocks.Get(o).Opaque && !(f == 2 && h < 1)) continue;
                                    // Top and bottom get their own textures, and the one side the
                                    // facing points out of gets the front texture.
                                    var tex = f == 2 ? d.Top : f == 3 ? d.Bottom : f == FrontFace[d.Facing & 3] ? d.Front : d.Side;
                                    // For low blocks the corner height and the upward edge are
                                    // scaled by h, so the top sits at y + 0.5 and the sides are
                                    // half high.
                                    var o0 = FO[f]; o0.y *= h; var fb = FB[f]; fb.y *= h;
                                    Quad(p + o0, FA[f], fb, FN[f], tex);
                                }
                                break;
                            case Shape.Flat:
                                // Lifted 0.02 so it sits just above the block below instead of
                                // flickering into it.
                                var at = p + new Vector3(0, 0.02f, 0); Vector3 fa = Vector3.right, up = Vector3.forward;
                                int raised = Rails.Is(b) ? Rails.Ends(b).raised : -1;
                                // A raised rail tilts one end up a block: 0 lifts the +z end and 1
                                // the +x end; 2 starts a block up and drops toward +z, leaving -z
                                // high, and 3 likewise leaves -x high.
                                if (raised == 0) up.y = 1; else if (raised == 1) fa.y = 1;
                                else if (raised == 2) { at.y += 1; up.y = -1; } else if (raised == 3) { at.y += 1; fa.y = -1; }
                                // The texture is turned by the facing.
                                Quad(at, fa, up, Vector3.up, d.Top, d.Facing);
                                break;
                            case Shape.Thin: case Shape.Sign:
                                // a panel against the wall behind it, or a board across the middle
                                float back = d.Shape == Shape.Thin ? 0.4f : 0f;
                                int fc = (d.Facing + 2) & 3;     // the side its front looks out of
                                // Thin blocks stand 0.4 from the middle, away from the side the
                                // front looks out of; signs stand in the middle. Both sides are
                                // drawn.
                                if (Rails.DX[fc] == 0) Quad(p + new Vector3(0, 0, 0.5f - Rails.DZ[fc] * back), Vector3.right, Vector3.up, Vector3.back, d.Side, 0, true);
                                else Quad(p + new Vector3(0.5f - Rails.DX[fc] * back, 0, 0), Vector3.forward, Vector3.up, Vector3.right, d.Side, 0, true);
                                break;
                            case Shape.Pane:
                                // Two double-sided panels crossing at the centre, one along x and
                                // one along z.
                                Quad(p + new Vector3(0, 0, 0.5f), Vector3.right, Vector3.up, Vector3.back, d.Side, 0, true);
                                Quad(p + new Vector3(0.5f, 0, 0), Vector3.forward, Vector3.up, Vector3.right, d.Side, 0, true);
                                break;
                            default:      // plants and torches: two crossed panels
                                // The diagonal normals are close to unit length, at 0.7 on two
                                // axes.
                                Quad(p, new Vector3(1, 0, 1), Vector3.up, new Vector3(0.7f, 0, -0.7f), d.Side, 0, true);
                                Quad(p + Vector3.forward, new Vector3(1, 0, -1), Vector3.up, new Vector3(-0.7f, 0, -0.7f), d.Side, 0, true);
                                break;
                        }
                    }
            // The object, renderer and mesh are made on the first build only; later builds refill
            // the same mesh.
            if (c.Go == null)
            {
                c.Go = new GameObject($"Column {c.X} {c.Z}");
                c.Go.transform.SetParent(transform, false);
                // Vertices are local to the column, so the object sits at the column's world
                // corner.
                c.Go.transform.position = new Vector3(c.X * 16, 0, c.Z * 16);
                c.Go.AddComponent<MeshRenderer>().sharedMaterial = _material;
                c.Mesh = new Mesh { name = c.Go.name, indexFormat = IndexFormat.UInt32 };   // a column can pass 65535 corners
                c.Go.AddComponent<MeshFilter>().sharedMesh = c.Mesh;
            }
            c.Mesh.Clear();
            c.Mesh.SetVertices(_v);
            c.Mesh.SetNormals(_n);
            c.Mesh.SetUVs(0, _uv);
            c.Mesh.SetTriangles(_t, 0);
            // Bounds are recomputed from the new vertices so the column is culled by its current
            // extent.
            c.Mesh.RecalculateBounds();
        }
    }
}
