/*
 * Reads an encrypted package from streaming assets. A 28-byte trailer locates an encrypted,
 * deflated JSON index that maps each path to its offset, length, base64 counter and deflated flag.
 * Open loads that index once under a lock; Has, Bytes, Text and Dirs then look up entries, and
 * Bytes decrypts with AES-CTR and inflates when flagged. A separate hashed key seals and opens
 * local cache blobs. MatchStats.Parse builds teams, players, shots, goals and threeMen from a JSON
 * summary, and HeatTexture renders a player's 24×16 heat grid as a blurred, colour-mapped texture
 * that each player builds lazily.
 */
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;

// ---- pak: decrypt the data package, and the local item cache ----------------------
public static class Pak {
    /// <summary>
    /// off and len give where the entry's encrypted bytes sit in the file. nonce is the entry's
    /// starting counter, and deflated says whether the decrypted bytes still need inflating.
    /// </summary>
    class Entry { public long off; public int len; public byte[] nonce; public bool deflated; }
    static Dictionary<string, Entry> _index;
    static readonly object _lock = new object();
    static string PakPath { get { return Path.Combine(Application.streamingAssetsPath, "data.pak"); } }

    static void Open() {
        // The unlocked check skips the lock on every later call. The second check inside the lock
        // stops two threads from both building the index. _index is assigned only once the
        // dictionary is complete, so readers never see it half filled.
        if (_index != null) return;
        lock (_lock) {
            if (_index != null) return;
            var idx = new Dictionary<string, Entry>();
            using (var fs = File.OpenRead(PakPath)) {
                // Trailer layout: bytes 0–7 hold the index offset as an Int64, bytes 8–11 its
                // length as an Int32, and bytes 12–27 its 16-byte starting counter, all read with
                // BitConverter's byte order.
                var tail = new byte[28]; fs.Seek(-28, SeekOrigin.End); Read(fs, tail);     // idxoff|idxlen|nonce
                long idxOff = BitConverter.ToInt64(tail, 0); int idxLen = BitConverter.ToInt32(tail, 8);
                var nonce = new byte[16]; Buffer.BlockCopy(tail, 12, nonce, 0, 16);
                var enc = new byte[idxLen]; fs.Seek(idxOff, SeekOrigin.Begin); Read(fs, enc);
                Ctr(enc, nonce);
                // The index is decrypted first, then inflated, then parsed. Each value is a
                // four-element array: offset, length, base64 counter and flag.
                foreach (var kv in Json.Obj(Json.Parse(System.Text.Encoding.UTF8.GetString(Inflate(enc))))) {
                    var a = Json.Arr(kv.Value);
                    idx[kv.Key] = new Entry { off = (long)Json.Num(a[0], 0), len = (int)Json.Num(a[1], 0), nonce = Convert.FromBase64String(Json.Str(a[2], null)), deflated = Json.Num(a[3], 0) > 0 };
                }
            }
            _index = idx;
        }
    }
    public static bool Has(string path) { Open(); return _index.ContainsKey(path); }
    public static byte[] Bytes(string path) {
        Open(); Entry e;
        if (!_index.TryGetValue(path, out e)) throw new FileNotFoundException(path);
        var buf = new byte[e.len];
        // Each call opens its own stream, so concurrent reads share no file position.
        using (var fs = File.OpenRead(PakPath)) { fs.Seek(e.off, SeekOrigin.Begin); Read(fs, buf); }
        Ctr(buf, e.nonce);
        // Decryption runs first because the stored bytes are the encrypted form of the (possibly
        // deflated) data.
        return e.deflated ? Inflate(buf) : buf;
    }
    public static string Text(string path) { return System.Text.Encoding.UTF8.GetString(Bytes(path)); }

    // subfolders directly under `folder`.
    public static List<string> Dirs(string folder) {
        Open();
        var set = new SortedSet<string>();
        // Example: with folder "maps" and keys "maps/a/x.json", "maps/b/y.json" and "maps/c.json",
        // the result is ["a", "b"]. "c.json" has no further slash, and slash > 0 also drops an
        // empty segment as in "maps//x". SortedSet removes duplicates and sorts the names.
        string pre = folder.TrimEnd('/') + "/";
        foreach (var k in _index.Keys) {
            if (!k.StartsWith(pre)) continue;
            string rest = k.Substring(pre.Length);
            int slash = rest.IndexOf('/');
            if (slash > 0) set.Add(rest.Substring(0, slash));
        }
        return new List<string>(set);
    }

    // AES-CTR. The 16-byte nonce is the *starting* counter, incremented per 16-byte block — not a fixed IV.
    public static void Ctr(byte[] data, byte[] nonce) {
        // ECB-encrypting successive counter blocks produces a keystream that is XORed into data in
        // place, so the same call both encrypts and decrypts. Each 4096-byte chunk uses 256
        // counter blocks. A short last chunk rounds up, e.g. 100 bytes uses 7 blocks (112
        // keystream bytes) of which 100 are used. ctr persists across chunks, so the counter keeps
        // running.
        using (var aes = System.Security.Cryptography.Aes.Create()) {
            aes.Mode = System.Security.Cryptography.CipherMode.ECB; aes.Padding = System.Security.Cryptography.PaddingMode.None;
            aes.Key = PakKey.Get();
            using (var enc = aes.CreateEncryptor()) {
                // Cloning leaves Entry.nonce unchanged, so every read of an entry starts from the
                // same counter.
                var ctr = (byte[])nonce.Clone();
                const int CHUNK = 4096; var stream = new byte[CHUNK]; var cin = new byte[CHUNK];
                int pos = 0;
                while (pos < data.Length) {
                    int n = Math.Min(CHUNK, data.Length - pos); int blocks = (n + 15) / 16;
                    for (int b = 0; b < blocks; b++) { Buffer.BlockCopy(ctr, 0, cin, b * 16, 16); Inc(ctr); }
                    enc.TransformBlock(cin, 0, blocks * 16, stream, 0);
                    for (int j = 0; j < n; j++) data[pos + j] ^= stream[j];
                    pos += CHUNK;
                }
            }
        }
    }
    /// <summary>
    /// Increments the 128-bit counter big-endian: the last byte first, carrying left while a byte
    /// wraps to 0, e.g. …00 FF becomes …01 00. All FF bytes wrap to all zeros.
    /// </summary>
    static void Inc(byte[] c) { for (int i = 15; i >= 0; i--) { if (++c[i] != 0) break; } }
    static byte[] Inflate(byte[] z) { using (var ds = new System.IO.Compression.DeflateStream(new MemoryStream(z), System.IO.Compression.CompressionMode.Decompress))
            using (var o = new MemoryStream()) { ds.CopyTo(o); return o.ToArray(); } }
    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked. It throws EndOfStreamException
    /// if the file ends before buf is full.
    /// </summary>
    static void Read(Stream s, byte[] buf) { int got = 0; while (got < buf.Length) { int r = s.Read(buf, got, buf.Length - got); if (r <= 0) throw new EndOfStreamException(); got += r; } }

    // ---- local item cache ----
    static readonly byte[] CacheKey = MakeCacheKey();

    /// <summary>
    /// Hashes a fixed UTF-8 string with SHA-256, giving 32 bytes, the size of an AES-256 key.
    /// </summary>
    static byte[] MakeCacheKey() {
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("pelterel-replay-viewer/item-cache/v2/7f3c9a51"));
    }

    static void CtrWith(byte[] key, byte[] data, byte[] nonce) {
        // same transform as Ctr, but with the given key instead of PakKey
        using (var aes = System.Security.Cryptography.Aes.Create()) {
            aes.Mode = System.Security.Cryptography.CipherMode.ECB; aes.Padding = System.Security.Cryptography.PaddingMode.None;
            aes.Key = key;
            using (var enc = aes.CreateEncryptor()) {
                var ctr = (byte[])nonce.Clone();
                const int CHUNK = 4096; var stream = new byte[CHUNK]; var cin = new byte[CHUNK];
                int pos = 0;
                while (pos < data.Length) {
                    int n = Math.Min(CHUNK, data.Length - pos); int blocks = (n + 15) / 16;
                    for (int b = 0; b < blocks; b++) { Buffer.BlockCopy(ctr, 0, cin, b * 16, 16); Inc(ctr); }
                    enc.TransformBlock(cin, 0, blocks * 16, stream, 0);
                    for (int j = 0; j < n; j++) data[pos + j] ^= stream[j];
                    pos += CHUNK;
                }
            }
        }
    }

    /// <summary>
    /// Keeps only the first 8 bytes of the SHA-256 digest.
    /// </summary>
    static byte[] Checksum(byte[] plain) {
        using (var sha = System.Security.Cryptography.SHA256.Create()) {
            var h = sha.ComputeHash(plain); var b = new byte[8];
            Buffer.BlockCopy(h, 0, b, 0, 8); return b;
        }
    }

    /// <summary>
    /// Output layout: bytes 0–3 the magic, 4–19 the counter, 20–27 the checksum, then the
    /// ciphertext, so 100 plain bytes give 128. A fresh random counter per call makes repeated
    /// seals of the same data differ. The input is cloned first so the caller's array is not
    /// encrypted in place.
    /// </summary>
    public static byte[] SealCache(byte[] plain) {
        var nonce = new byte[16]; using (var r = System.Security.Cryptography.RandomNumberGenerator.Create()) r.GetBytes(nonce);
        var body = (byte[])plain.Clone();
        CtrWith(CacheKey, body, nonce);
        var sum = Checksum(plain);                          // over the plaintext
        var o = new byte[28 + body.Length];
        o[0] = 0x56; o[1] = 0x52; o[2] = 0x43; o[3] = 0x32;   // "VRC2"
        Buffer.BlockCopy(nonce, 0, o, 4, 16); Buffer.BlockCopy(sum, 0, o, 20, 8);
        Buffer.BlockCopy(body, 0, o, 28, body.Length);
        return o;
    }

    /// <summary>
    /// Input without the first three magic bytes, including anything shorter than 4 bytes, is
    /// returned unchanged. A wrong fourth byte or fewer than 28 bytes gives null. Otherwise the
    /// body is decrypted and its checksum compared with the stored 8 bytes, and a mismatch also
    /// gives null. Exactly 28 bytes yields an empty body checked against the hash of nothing.
    /// </summary>
    public static byte[] OpenCache(byte[] b) {               // nullable: reject tampered / foreign entries
        if (b.Length < 4 || b[0] != 0x56 || b[1] != 0x52 || b[2] != 0x43) return b;   // not sealed: passed through as is
        if (b[3] != 0x32 || b.Length < 28) return null;          // only VRC2 is readable
        var nonce = new byte[16]; Buffer.BlockCopy(b, 4, nonce, 0, 16);
        var body = new byte[b.Length - 28]; Buffer.BlockCopy(b, 28, body, 0, body.Length);
        CtrWith(CacheKey, body, nonce);
        var sum = Checksum(body);
        for (int i = 0; i < 8; i++) if (sum[i] != b[20 + i]) return null;
        return body;
    }
}

// the package key, split in two halves
static class PakKey {
    /// <summary>
    /// Byte i combines A[i] with B read in reverse, e.g. k[0] = A[0] ^ B[31] and k[31] = A[31] ^
    /// B[0].
    /// </summary>
    public static byte[] Get() {
        var k = new byte[32];
        for (int i = 0; i < 32; i++) k[i] = (byte)(A[i] ^ B[31 - i]);
        return k;
    }
    static readonly byte[] A = new byte[32];   // KEY_HALF_A_PLACEHOLDER
    static readonly byte[] B = new byte[32];   // KEY_HALF_B_PLACEHOLDER
}

// ---- stats: the per-match result and the players' heat maps ----
public class MatchStats {
    public List<string> codeList = new List<string>();  // digits of each code
    public int replays;                          // code count (1 when none are listed)
    public int thisRep;
    public string gameCode;
    public double dur;
    public string mvp;
    public Team[] teams = new Team[2];
    public List<Pl> players = new List<Pl>();
    public List<Shot> shots = new List<Shot>();
    public List<Goal> goals = new List<Goal>();
    /// <summary>
    /// n holds every numeric field of the team's JSON, including score and poss. N returns 0 for an
    /// absent key.
    /// </summary>
    public class Team { public string name; public int score; public double poss; public Dictionary<string, double> n = new Dictionary<string, double>();
        public double N(string k) { double v; return n.TryGetValue(k, out v) ? v : 0; } }
    public class Pl { public string id, name, number, pos, role; public int side; public double rating; public int[] heat;
        public Dictionary<string, double> n = new Dictionary<string, double>();
        public double N(string k) { double v; return n.TryGetValue(k, out v) ? v : 0; }
        Texture2D _tex;
        /// <summary>
        /// The texture is built on first access and then cached, so later changes to heat do not
        /// redraw it.
        /// </summary>
        public Texture2D HeatTex { get { return _tex ?? (_tex = HeatTexture(heat)); } } }
    public class Shot { public int side; public string pid; public double min, x, z, xg; public string res; }
    public class Goal { public int side; public string pid, assist; public double min; }
    /// <summary>
    /// Each field is copied straight from the JSON. close defaults to 9 when absent, and every
    /// other number defaults to 0.
    /// </summary>
    public class ThreeMan { public int side; public string victim; public string[] pids; public double tr0, tr1, min, dur, close; public int rep; public double into; }
    public List<ThreeMan> threeMen = new List<ThreeMan>();
    public int[] sideToTeam = { 0, 1 };
    /// <summary>
    /// Returns the first player with a matching id, or null.
    /// </summary>
    public Pl Find(string id) { return players.Find(p => p.id == id); }

    // ids can arrive as strings or numbers
    static string IdStr(object o) {
        string s = o as string;
        if (s != null) return s;
        // A number is formatted with no decimals, e.g. 1234.0 gives "1234". Any other type gives
        // null.
        return o is double ? ((double)o).ToString("0") : null;
    }

    public static MatchStats Parse(string json) {
        // Returns null when the root is not an object or there are fewer than two teams. A missing
        // players, shots, goals or threeMen array is treated as empty.
        var o = Json.Obj(Json.Parse(json)); if (o == null) return null;
        var s = new MatchStats { gameCode = Json.Str(Json.Get(o, "gameCode"), null), dur = Json.Num(Json.Get(o, "dur"), 0),
            mvp = Json.Str(Json.Get(o, "mvp"), null) ?? (Json.Get(o, "mvp") is double ? ((double)Json.Get(o, "mvp")).ToString("0") : null) };
        // codes can arrive as strings or numbers; keep only the digits
        s.replays = Math.Max(1, Json.Arr(Json.Get(o, "codes"))?.Count ?? 1);
        // Example: "AB-12 34" becomes "1234". A code that is neither string nor number still adds
        // "", so codeList stays index-aligned with codes.
        foreach (var cv in Json.Arr(Json.Get(o, "codes")) ?? new List<object>()) { string id = IdStr(cv) ?? ""; s.codeList.Add(new string(Array.FindAll(id.ToCharArray(), c => char.IsDigit(c)))); }
        var teams = Json.Arr(Json.Get(o, "teams")); if (teams == null || teams.Count < 2) return null;
        for (int ti = 0; ti < 2; ti++) {
            var t = Json.Obj(teams[ti]);
            var tm = new Team { name = Json.Str(Json.Get(t, "name"), ti == 0 ? "Home" : "Away"), score = (int)Json.Num(Json.Get(t, "score"), 0), poss = Json.Num(Json.Get(t, "poss"), 0) };
            foreach (var kv in t) if (kv.Value is double) tm.n[kv.Key] = (double)kv.Value;
            s.teams[ti] = tm;
        }
        foreach (var pv in Json.Arr(Json.Get(o, "players")) ?? new List<object>()) {
            var p = Json.Obj(pv);
            var pl = new Pl { id = IdStr(Json.Get(p, "id")), name = Json.Str(Json.Get(p, "name"), "?"), number = IdStr(Json.Get(p, "number")), pos = Json.Str(Json.Get(p, "pos"), ""),
                role = Json.Str(Json.Get(p, "role"), ""), side = (int)Json.Num(Json.Get(p, "side"), 0), rating = Json.Num(Json.Get(p, "rating"), 0) };
            foreach (var kv in p) if (kv.Value is double) pl.n[kv.Key] = (double)kv.Value;
            var h = Json.Arr(Json.Get(p, "heat"));
            // Heat values are truncated to int, and non-numbers become 0.
            if (h != null) { pl.heat = new int[h.Count]; for (int i = 0; i < h.Count; i++) pl.heat[i] = (int)Json.Num(h[i], 0); }
            s.players.Add(pl);
        }
        foreach (var shv in Json.Arr(Json.Get(o, "shots")) ?? new List<object>()) {
            var sh = Json.Obj(shv);
            // Shots without an x key are skipped entirely. x = 0 is kept, because Get returns the
            // boxed 0.0 rather than null.
            if (Json.Get(sh, "x") == null) continue;
            s.shots.Add(new Shot { side = (int)Json.Num(Json.Get(sh, "side"), 0), pid = IdStr(Json.Get(sh, "pid")), min = Json.Num(Json.Get(sh, "min"), 0),
                x = Json.Num(Json.Get(sh, "x"), 0), z = Json.Num(Json.Get(sh, "z"), 0), xg = Json.Num(Json.Get(sh, "xg"), 0), res = Json.Str(Json.Get(sh, "res"), "") });
        }
        foreach (var gv in Json.Arr(Json.Get(o, "goals")) ?? new List<object>()) {
            var gl = Json.Obj(gv);
            s.goals.Add(new Goal { side = (int)Json.Num(Json.Get(gl, "side"), 0), pid = IdStr(Json.Get(gl, "pid")), assist = IdStr(Json.Get(gl, "assist")), min = Json.Num(Json.Get(gl, "min"), 0) });
        }
        foreach (object v in Json.Arr(Json.Get(o, "threeMen")) ?? new List<object>()) {
            var t = Json.Obj(v);
            var pids = new List<string>(); foreach (object p in Json.Arr(Json.Get(t, "pids")) ?? new List<object>()) pids.Add(IdStr(p));
            s.threeMen.Add(new ThreeMan { side = (int)Json.Num(Json.Get(t, "side"), 0), victim = IdStr(Json.Get(t, "victim")), pids = pids.ToArray(),
                tr0 = Json.Num(Json.Get(t, "tr0"), 0), tr1 = Json.Num(Json.Get(t, "tr1"), 0), min = Json.Num(Json.Get(t, "min"), 0),
                dur = Json.Num(Json.Get(t, "dur"), 0), close = Json.Num(Json.Get(t, "close"), 9), rep = (int)Json.Num(Json.Get(t, "rep"), 0),
                into = Json.Num(Json.Get(t, "into"), 0) });
        }
        return s;
    }

    // the heat map as an image: blurred blobs of where the player's dots were, warm over grass.
    public static Texture2D HeatTexture(int[] heat) {
        // The 24×16 input grid, stored row-major (i = cz*24 + cx), is upsampled 4× into a 104×72
        // grid with a one-cell margin on each side: (24+2)*4 = 104 and (16+2)*4 = 72. Example: i =
        // 25 gives cx = 1, cz = 1, which fills fine rows and columns 8–11. Entries beyond 384 are
        // ignored.
        const int W = 420, H = 288, GW = 104, GH = 72;      // 4x the field grid
        var tex = new Texture2D(W, H, TextureFormat.RGBA32, false); tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
        var cell = new float[GW * GH]; var tmp = new float[GW * GH];
        if (heat != null) for (int i = 0; i < heat.Length && i < 24 * 16; i++) {
            // Example: 99 maps to 1, and 50 maps to about 0.62. Values above 99 give weights above
            // 1.
            int cx = i % 24, cz = i / 24; float wt = Mathf.Pow(heat[i] / 99f, 0.7f);   // 0..99 -> 0..1
            for (int dz = 0; dz < 4; dz++) for (int dx = 0; dx < 4; dx++) cell[((cz + 1) * 4 + dz) * GW + (cx + 1) * 4 + dx] = wt;
        }
        // Gaussian blur, sigma 2.48 grid cells
        float sigma = 2.48f; int R = Mathf.CeilToInt(sigma * 3); var kern = new float[R * 2 + 1]; float ksum = 0;
        // R = ceil(7.44) = 8, giving 17 taps. Taps that fall off the grid are dropped but the sum
        // is still divided by the full ksum, so values fade toward the border.
        for (int j = 0; j < kern.Length; j++) { kern[j] = Mathf.Exp(-((j - R) * (j - R)) / (2 * sigma * sigma)); ksum += kern[j]; }
        for (int y = 0; y < GH; y++) for (int x = 0; x < GW; x++) {       // blur across x (clipped at edges)
            float s = 0; for (int k = -R; k <= R; k++) { int xx = x + k; if (xx >= 0 && xx < GW) s += cell[y * GW + xx] * kern[k + R]; }
            tmp[y * GW + x] = s / ksum;
        }
        for (int y = 0; y < GH; y++) for (int x = 0; x < GW; x++) {       // then down
            float s = 0; for (int k = -R; k <= R; k++) { int yy = y + k; if (yy >= 0 && yy < GH) s += tmp[yy * GW + x] * kern[k + R]; }
            cell[y * GW + x] = s / ksum;
        }
        // The grid spans field x -100..100 and z -70..70 plus one coarse cell of margin: 200/24 =
        // 8.333 and 140/16 = 8.75.
        float gxMin = -100 - 8.333333f, gxMax = 100 + 8.333333f, gzMin = -70 - 8.75f, gzMax = 70 + 8.75f;
        var stops = new (float, Color)[] { (0f, new Color(120, 40, 10) / 255f), (0.45f, new Color(214, 120, 30) / 255f), (0.75f, new Color(240, 196, 90) / 255f), (1f, new Color(255, 248, 225) / 255f) };
        var px = new Color32[W * H];
        for (int j = 0; j < H; j++) for (int i = 0; i < W; i++) {         // i across the image, j down
            float fx = -105 + (i + 0.5f) / W * 210, fz = -72 + (j + 0.5f) / H * 144;
            // Maps each image pixel centre, covering -105..105 by -72..72, into fine-grid
            // coordinates; the -0.5 aligns with cell centres before bilinear sampling with clamped
            // edges.
            float sx = (fx - gxMin) / (gxMax - gxMin) * GW - 0.5f, sy = (fz - gzMin) / (gzMax - gzMin) * GH - 0.5f;
            int x0 = Mathf.Clamp(Mathf.FloorToInt(sx), 0, GW - 1), y0 = Mathf.Clamp(Mathf.FloorToInt(sy), 0, GH - 1);
            int x1 = Mathf.Min(x0 + 1, GW - 1), y1 = Mathf.Min(y0 + 1, GH - 1);
            float fxx = Mathf.Clamp01(sx - x0), fyy = Mathf.Clamp01(sy - y0);
            float v = Mathf.Lerp(Mathf.Lerp(cell[y0 * GW + x0], cell[y0 * GW + x1], fxx), Mathf.Lerp(cell[y1 * GW + x0], cell[y1 * GW + x1], fxx), fyy);
            if (v < 0.05f) { px[j * W + i] = new Color32(0, 0, 0, 0); continue; }    // transparent
            // Example: v = 0.5 gives t = 0.575, so k = 2 and tt = (0.575 - 0.45)/0.3 ≈ 0.42,
            // between orange and yellow, with alpha min(230, 40 + 125) = 165. Max() guards against
            // a zero-width stop interval.
            float t = Mathf.Min(1f, v * 1.15f);
            int k = 1; while (k < stops.Length - 1 && t > stops[k].Item1) k++;
            float tt = (t - stops[k - 1].Item1) / Mathf.Max(1e-4f, stops[k].Item1 - stops[k - 1].Item1);
            var col = Color.Lerp(stops[k - 1].Item2, stops[k].Item2, tt);
            px[j * W + i] = new Color32((byte)(col.r * 255), (byte)(col.g * 255), (byte)(col.b * 255), (byte)Mathf.Min(230, 40 + v * 250));
        }
        // Apply uploads the pixels to the GPU. Without it SetPixels32 has no visible effect.
        tex.SetPixels32(px); tex.Apply(); return tex;
    }
}
