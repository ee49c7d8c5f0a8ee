using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

/// The worn part of an item, fetched from the site with its materials and textures, and built as a mesh under an anchor.
public static class Items
{
	public static string Site = "https://matchstats.example";
	public static string ModKey = "";
	public static string ExtraCache = "";

	private class Part { public string Mat; public List<int> Tris = new List<int>(); }
	private class Mtl { public Color Kd = Color.white; public string Map, Bump, Gloss, Mode = "opaque"; public float Metal, Smooth = 0.5f; }
	private class Model { public Vector3[] V, N; public Vector2[] UV; public List<Part> Parts = new List<Part>(); public Dictionary<string, Mtl> Mtls = new Dictionary<string, Mtl>(); public Dictionary<string, byte[]> Tex = new Dictionary<string, byte[]>(); }

	/// <summary>
	/// A timeout surfaces as TaskCanceledException, which Fetch retries.
	/// </summary>
	public static readonly HttpClient Http = new HttpClient { Timeout = System.TimeSpan.FromSeconds(90) };
	private static readonly System.Threading.SemaphoreSlim Gate = new System.Threading.SemaphoreSlim(4);
	private static readonly Dictionary<string, System.Threading.Tasks.Task<Model>> Loading = new Dictionary<string, System.Threading.Tasks.Task<Model>>();
	private static readonly Dictionary<string, Model> Models = new Dictionary<string, Model>();
	private static readonly HashSet<string> Failed = new HashSet<string>();
	private static readonly Dictionary<string, int> Tries = new Dictionary<string, int>();
	private static readonly Dictionary<string, Material> MatCache = new Dictionary<string, Material>();
	private static readonly Dictionary<string, Mesh> MeshCache = new Dictionary<string, Mesh>();
	private static readonly Dictionary<string, System.Threading.Tasks.Task<byte[]>> Jerseys = new Dictionary<string, System.Threading.Tasks.Task<byte[]>>();
	private static readonly Dictionary<string, Texture2D> JerseyTex = new Dictionary<string, Texture2D>();
	private static readonly Dictionary<string, Texture2D> Shared = new Dictionary<string, Texture2D>();

	/// A team's shirt, ready to wear. Fetched off the thread like the garments.
	public static void PrefetchJersey(string id)
	{
		// Each id is fetched at most once, and all shirts share the cache folder named jersey.
		if (!string.IsNullOrEmpty(id) && !Jerseys.ContainsKey(id))
			Jerseys[id] = System.Threading.Tasks.Task.Run(() => Fetch("jersey", id + ".png", Site + "/sc/jersey/" + id + ".png"));
	}
	public static bool JerseyReady(string id)
	{
		System.Threading.Tasks.Task<byte[]> t;
		// An id that was never prefetched counts as ready, so the loading screen never waits on
		// it.
		return !Jerseys.TryGetValue(id, out t) || t.IsCompleted;
	}
	/// The shirt as a texture, or null when there isn't one; those players wear the plain colored kit.
	public static Texture2D Jersey(string id)
	{
		Texture2D t;
		if (JerseyTex.TryGetValue(id, out t)) return t;
		System.Threading.Tasks.Task<byte[]> task;
		// A shirt that is still loading, faulted, cancelled or missing gives null without caching it, so a
		// later call can still pick it up. Only bytes that fail to decode are remembered as null.
		if (!Jerseys.TryGetValue(id, out task) || !task.IsCompletedSuccessfully || task.Result == null) return null;
		t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
		if (!t.LoadImage(task.Result)) { JerseyTex[id] = null; return null; }
		t.anisoLevel = 4;
		return JerseyTex[id] = t;
	}

	/// Garments still loading in the background.
	public static int Pending { get { return Loading.Count; } }
	/// It failed; stop asking.
	public static bool HasFailed(string key) { return Failed.Contains(key); }

	/// Start fetching a garment off the thread, for the loading screen, so the wait is spent loading rather than on the kit's first turn. Build never waits.
	public static void Prefetch(string key, string matKey)
	{
		if (string.IsNullOrEmpty(key) || Models.ContainsKey(key) || Failed.Contains(key) || Loading.ContainsKey(key)) return;
		Loading[key] = System.Threading.Tasks.Task.Run(() => Load(key, matKey));
	}
	/// Did the garment come back or fail, so the loading screen need not wait on it any longer?
	public static bool Ready(string key) { return string.IsNullOrEmpty(key) || Models.ContainsKey(key) || Failed.Contains(key) || (Loading.TryGetValue(key, out var t) && t.IsCompletedSuccessfully); }
	/// How many garments came back as failures, so a kit that arrived in full is not confused with one the site declined.
	public static int FailedCount { get { return Failed.Count; } }
	/// Fold in a finished download.
	public static void Poll(string key, string matKey)
	{
		if (string.IsNullOrEmpty(key) || Models.ContainsKey(key) || Failed.Contains(key)
			|| !Loading.TryGetValue(key, out var t) || !t.IsCompleted) return;
		// Only a successful result is folded in here. A fault, a cancel or a null result goes through Build
		// on a throwaway anchor, so the retry count, the delayed retry and the Failed mark are
		// kept in one place. Build returns null on those paths, so nothing is left under the
		// anchor.
		if (t.IsCompletedSuccessfully && t.Result != null) { Loading.Remove(key); Models[key] = t.Result; return; }
		var anchor = new GameObject("poll");
		Build(key, matKey, anchor.transform);
		Object.Destroy(anchor);
	}

	/// The last fetch error, for the viewer to show.
	public static string LastProblem;

	private static string CacheDir { get { return Path.Combine(Application.persistentDataPath, "itemcache"); } }
	private static string Settings { get { return Path.Combine(Application.persistentDataPath, "settings.txt"); } }

	public static void LoadSettings()
	{
		// The app ships with its own key so the viewer works out of the box. An override saved on the device wins, since that one is the player's.
		try { if (Pak.Has("viewer.key")) ModKey = Pak.Text("viewer.key").Trim(); } catch { }
		try
		{
			if (!File.Exists(Settings)) return;
			foreach (var line in File.ReadAllLines(Settings))
			{
				// The line is split at the first '=', so a value may itself contain one; lines
				// without '=' are skipped.
				var i = line.IndexOf('=');
				if (i < 0) continue;
				var k = line.Substring(0, i).Trim();
				var v = line.Substring(i + 1).Trim();
				// Any value other than "0" turns kits on.
				if (k == "kits") ViewerApp.ShowKits = v != "0";
				else if (k == "modkey" && v.Length > 0) ModKey = v;
				else if (k == "itemcache") ExtraCache = v;
				else if (k == "site" && v.StartsWith("https://")) Site = v.TrimEnd('/');
			}
		}
		catch { }
	}

	public static void SaveSettings()
	{
		try
		{
			Directory.CreateDirectory(Application.persistentDataPath);
			// An empty key is saved as "modkey=", which LoadSettings skips, so the shipped key
			// stays in force.
			File.WriteAllText(Settings, "modkey=" + ModKey + "\nitemcache=" + ExtraCache + "\nkits=" + (ViewerApp.ShowKits ? "1" : "0") + "\nsite=" + Site + "\n");
		}
		catch { }
		// A failure may have been the key being refused; give each key a fresh chance to fetch.
		Failed.Clear();
		Tries.Clear();
		LastProblem = null;
	}

	/// Write a loaded garment's textures, its UV layout and the model as model.obj into a folder.
	public static bool Export(string key, string dir)
	{
		Model m;
		if (string.IsNullOrEmpty(key) || !Models.TryGetValue(key, out m)) return false;
		Directory.CreateDirectory(dir);
		foreach (var t in m.Tex) File.WriteAllBytes(Path.Combine(dir, SafeName(Path.GetFileNameWithoutExtension(t.Key)) + ".png"), t.Value);
		// The UV layout next to the model, so the mapping can be checked against the textures.
		if (m.UV != null && m.UV.Length == m.V.Length)
		{
			// A zeroed Color32 is transparent black, so only the drawn edges show.
			var px = new Color32[2048 * 2048];
			void Line(Vector2 a, Vector2 b)
			{
				a = new Vector2(Mathf.Repeat(a.x, 1) * 2047, Mathf.Repeat(a.y, 1) * 2047);
				b = new Vector2(Mathf.Repeat(b.x, 1) * 2047, Mathf.Repeat(b.y, 1) * 2047);
				// Endpoints more than half the tile apart after wrapping mean the edge runs across
				// the wrap. For example, u of 0.98 and 1.02 land at about 2006 and 41.
				if ((a - b).sqrMagnitude > 1024f * 1024f) return; // a seam crossing the tile, not a triangle to draw
				// Samples are taken at the edge length plus one, so consecutive samples are never
				// more than a pixel apart.
				var n = Mathf.CeilToInt((a - b).magnitude) + 1;
				for (int i = 0; i <= n; i++)
				{
					var p = Vector2.Lerp(a, b, i / (float)n);
					int x = (int)p.x, y = (int)p.y;
					if (x >= 0 && y >= 0 && x < 2048 && y < 2048) px[y * 2048 + x] = new Color32(255, 255, 255, 255);
				}
			}
			foreach (var p in m.Parts)
				for (int i = 0; i + 2 < p.Tris.Count; i += 3)
				{
					var a = m.UV[p.Tris[i]]; var b = m.UV[p.Tris[i + 1]]; var c = m.UV[p.Tris[i + 2]];
					Line(a, b); Line(b, c); Line(c, a);
				}
			var tex = new Texture2D(2048, 2048, TextureFormat.RGBA32, false);
			tex.SetPixels32(px); tex.Apply();
			File.WriteAllBytes(Path.Combine(dir, "uv_layout.png"), tex.EncodeToPNG());
			Object.Destroy(tex);
		}
		var sb = new System.Text.StringBuilder("# " + key + " (worn)\n");
		var inv = System.Globalization.CultureInfo.InvariantCulture;
		foreach (var v in m.V) sb.Append("v ").Append((-v.x).ToString(inv)).Append(' ').Append(v.y.ToString(inv)).Append(' ').Append(v.z.ToString(inv)).Append('\n');
		var hasUv = m.UV != null && m.UV.Length == m.V.Length;
		if (hasUv) foreach (var t in m.UV) sb.Append("vt ").Append(t.x.ToString(inv)).Append(' ').Append(t.y.ToString(inv)).Append('\n');
		foreach (var p in m.Parts)
		{
			sb.Append("usemtl ").Append(p.Mat ?? "default").Append('\n');
			for (int i = 0; i + 2 < p.Tris.Count; i += 3)
			{
				sb.Append('f');
				// Taking corners 0, 2, 1 undoes the winding swap made on load. Together with the
				// negated x, this gives the file its original orientation back.
				foreach (var c in new[] { 0, 2, 1 })
				{
					var idx = p.Tris[i + c] + 1;
					sb.Append(' ').Append(idx);
					// The uv index equals the position index because ParseObj splits vertices per
					// uv, so vt lines match v lines one to one. Normals are not written.
					if (hasUv) sb.Append('/').Append(idx);
				}
				sb.Append('\n');
			}
		}
		File.WriteAllText(Path.Combine(dir, "model.obj"), sb.ToString());
		return true;
	}

	/// Textures shared by their content, so a map used by several garments is loaded once.
	private static Texture2D SharedTex(byte[] b, bool linear)
	{
		string key;
		// The linear flag is part of the key because the same bytes read as sRGB or as linear make
		// different textures.
		using (var md5 = System.Security.Cryptography.MD5.Create()) key = System.Convert.ToBase64String(md5.ComputeHash(b)) + linear;
		Texture2D t;
		// A destroyed texture compares equal to null and is rebuilt.
		if (Shared.TryGetValue(key, out t) && t != null) return t;
		t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
		t.LoadImage(b);
		t.anisoLevel = 4;
		return Shared[key] = t;
	}

	private static string SafeName(string n)
	{
		var bad = Path.GetInvalidFileNameChars();
		var sb = new System.Text.StringBuilder();
		foreach (var c in n) sb.Append(System.Array.IndexOf(bad, c) < 0 ? c : '_');
		return sb.ToString();
	}

	private static async System.Threading.Tasks.Task<Model> Load(string key, string matKey)
	{
		var ek = System.Uri.EscapeDataString(key);
		var objB = await Fetch(key, "worn.obj", Site + "/sc/wobj/" + ek);
		if (objB == null) return null;
		var mtlB = await Fetch(key, "item.mtl", Site + "/sc/mtl/" + ek);
		// The rebound key and escaped key also steer the texture downloads below, so those
		// textures are fetched and cached under the material item.
		if (mtlB == null && matKey != key) { key = matKey; ek = System.Uri.EscapeDataString(key); mtlB = await Fetch(key, "item.mtl", Site + "/sc/mtl/" + ek); }
		var m = new Model();
		ParseMtl(mtlB == null ? "" : System.Text.Encoding.UTF8.GetString(mtlB), m);
		ParseObj(System.Text.Encoding.UTF8.GetString(objB), m);
		// Textures arrive the way Unity reads them, so nothing has to be decoded here except by Unity itself.
		foreach (var mtl in m.Mtls.Values)
			foreach (var n in new[] { mtl.Map, mtl.Bump, mtl.Gloss })
				if (n != null && !m.Tex.ContainsKey(n))
				{
					var tb = await Fetch(key, "tex_" + SafeName(n), Site + "/sc/texpng/" + ek + "/" + System.Uri.EscapeDataString(n));
					if (tb != null) m.Tex[n] = tb;
				}
		return m;
	}

	/// A file from the sealed cache on disk, or else downloaded with the mod key, sealed into the cache and returned.
	private static async System.Threading.Tasks.Task<byte[]> Fetch(string key, string what, string url)
	{
		// The device cache is read first, then the extra folder; downloads are only ever written
		// to the device cache.
		foreach (var root in new[] { CacheDir, string.IsNullOrEmpty(ExtraCache) ? null : ExtraCache })
		{
			var file = root == null ? null : CacheFile(root, key, what);
			if (file != null && File.Exists(file))
			{
				byte[] h = null;
				try { h = Pak.OpenCache(File.ReadAllBytes(file)); } catch { }
				if (h != null) return h;
				// Removed so the next fetch downloads it again; this applies to the extra folder
				// too.
				try { File.Delete(file); } catch { } // not a readable sealed cache file
			}
		}
		// Without a key only cached files can be served, and the null then marks the item as
		// absent.
		if (string.IsNullOrEmpty(ModKey)) return null;
		// At most four downloads run at once, and a slot stays held through the retry waits.
		await Gate.WaitAsync();
		try
		{
			for (int attempt = 0; ; attempt++)
			{
				try
				{
					using (var rq = new HttpRequestMessage(HttpMethod.Get, url))
					{
						rq.Headers.Add("x-mod-key", ModKey);
						using (var rs = await Http.SendAsync(rq))
						{
							if (rs.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
							// Thrown rather than returned, so the load faults and Build counts a
							// try instead of marking the item as absent the way a 404 does.
							if (rs.StatusCode == System.Net.HttpStatusCode.Unauthorized || rs.StatusCode == System.Net.HttpStatusCode.Forbidden)
								throw new System.Exception("the mod key was refused");
							if (rs.IsSuccessStatusCode)
							{
								var bytes = await rs.Content.ReadAsByteArrayAsync();
								var dest = CacheFile(CacheDir, key, what);
								if (dest != null)
								{
									Directory.CreateDirectory(Path.GetDirectoryName(dest));
									// Sealed before it is written, and moved into place only once complete.
									File.WriteAllBytes(dest + ".part", Pak.SealCache(bytes));
									if (File.Exists(dest)) File.Delete(dest);
									File.Move(dest + ".part", dest);
								}
								return bytes;
							}
							// Any other status is retried. Attempts run from 0 to 3, so there are
							// at most four requests, with waits of 1.5, 3 and 4.5 seconds between
							// them. On the last attempt, this throw and any network error get past
							// the filters and fault the task; a timeout cancels it.
							if (attempt >= 3) throw new System.Exception("HTTP " + (int)rs.StatusCode);
						}
					}
				}
				catch (HttpRequestException) when (attempt < 3) { }
				catch (System.Threading.Tasks.TaskCanceledException) when (attempt < 3) { }
				await System.Threading.Tasks.Task.Delay(1500 * (attempt + 1));
			}
		}
		finally { Gate.Release(); }
	}

	/// The full path of a cache file under a cache folder, or null when the key or name would lead outside that folder.
	private static string CacheFile(string root, string key, string what)
	{
		try
		{
			// The trailing separator makes the prefix test match whole folder names, so a sibling
			// such as itemcache2 does not pass for itemcache. A key holding ".." or a rooted path
			// resolves elsewhere and gives null, so that file is neither read from nor written to
			// the cache.
			var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			var full = Path.GetFullPath(Path.Combine(root, key, what));
			return full.StartsWith(rootFull, System.StringComparison.Ordinal) ? full : null;
		}
		catch { return null; }
	}

	/// <summary>
	/// Invariant culture lets "0.5" parse in locales that use a decimal comma. A malformed number
	/// throws and faults the load.
	/// </summary>
	private static float ParseFloat(string s) { return float.Parse(s, System.Globalization.CultureInfo.InvariantCulture); }

	private static void ParseMtl(string text, Model m)
	{
		Mtl cur = null;
		foreach (var raw in text.Split('\n'))
		{
			var l = raw.Trim();
			if (l.Length == 0) continue;
			int sp = l.IndexOf(' ');
			var key = sp < 0 ? l : l.Substring(0, sp);
			var val = sp < 0 ? "" : l.Substring(sp + 1).Trim();
			// Lines before the first newmtl are skipped, and a repeated name replaces the earlier
			// material. The bump entry keeps its last word, since options come before the file
			// name. The substring offsets are the lengths of the "vrfs_" prefixes.
			if (key == "newmtl") { cur = new Mtl(); m.Mtls[val] = cur; }
			else if (cur == null) continue;
			else if (key == "Kd") { var p = val.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries); if (p.Length >= 3) cur.Kd = new Color(ParseFloat(p[0]), ParseFloat(p[1]), ParseFloat(p[2])); }
			else if (key == "map_Kd") cur.Map = val;
			else if (key == "map_Bump" || key == "bump" || key == "norm") { var p = val.Split(' '); cur.Bump = p[p.Length - 1]; }
			else if (key == "map_Pm") cur.Gloss = val;
			else if (key == "#" && val.StartsWith("vrfs_metallic ")) cur.Metal = ParseFloat(val.Substring(14).Trim());
			else if (key == "#" && val.StartsWith("vrfs_gloss ")) cur.Smooth = ParseFloat(val.Substring(11).Trim());
			else if (key == "#" && val.StartsWith("vrfs_mode ")) cur.Mode = val.Substring(10).Trim();
		}
	}

	private static void ParseObj(string text, Model m)
	{
		var verts = new List<Vector3>();
		var uvsIn = new List<Vector2>();
		var nrmIn = new List<Vector3>();
		var vout = new List<Vector3>(); var uvOut = new List<Vector2>(); var nOut = new List<Vector3>();
		var map = new Dictionary<(int, int, int), int>();
		Part part = null;
		foreach (var raw in text.Split('\n'))
		{
			var l = raw.Trim();
			if (l.Length < 2) continue;
			var p = l.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
			switch (p[0])
			{
				// x is negated to turn the OBJ's right-handed coordinates into Unity's left-handed
				// ones; Export negates it back.
				case "v": verts.Add(new Vector3(-ParseFloat(p[1]), ParseFloat(p[2]), ParseFloat(p[3]))); break;
				case "vt": uvsIn.Add(new Vector2(ParseFloat(p[1]), p.Length > 2 ? ParseFloat(p[2]) : 0f)); break;
				case "vn": nrmIn.Add(new Vector3(-ParseFloat(p[1]), ParseFloat(p[2]), ParseFloat(p[3]))); break;
				case "usemtl": part = new Part { Mat = l.Substring(7).Trim() }; m.Parts.Add(part); break;
				case "f":
					if (part == null) { part = new Part(); m.Parts.Add(part); }
					var idx = new List<int>();
					for (int i = 1; i < p.Length; i++)
					{
						var c = p[i].Split('/');
						int v = int.Parse(c[0]) - 1;
						int t = c.Length > 1 && c[1].Length > 0 ? int.Parse(c[1]) - 1 : -1;
						int n = c.Length > 2 && c[2].Length > 0 ? int.Parse(c[2]) - 1 : -1;
						// One output vertex per distinct position, uv and normal triple, since a
						// Unity vertex carries only one of each. A cube corner used with three
						// normals becomes three vertices.
						if (!map.TryGetValue((v, t, n), out var o))
						{
							o = vout.Count;
							map[(v, t, n)] = o;
							vout.Add(verts[v]);
							uvOut.Add(t >= 0 && t < uvsIn.Count ? uvsIn[t] : Vector2.zero);
							nOut.Add(n >= 0 && n < nrmIn.Count ? nrmIn[n] : Vector3.up);
						}
						idx.Add(o);
					}
					// Triangulate the face as a fan, with the winding reversed for the mirrored x
					for (int i = 1; i + 1 < idx.Count; i++) { part.Tris.Add(idx[0]); part.Tris.Add(idx[i + 1]); part.Tris.Add(idx[i]); }
					break;
			}
		}
		m.V = vout.ToArray(); m.UV = uvOut.ToArray(); m.N = nOut.ToArray();
		// A usemtl with no faces after it would otherwise become an empty submesh.
		m.Parts.RemoveAll(p => p.Tris.Count == 0);
	}

	/// Make the item under an anchor. Returns null for an empty key, while it is still loading, or when it is not there; the carrier then falls back to the plain colored kit.
	public static GameObject Build(string key, string matKey, Transform anchor)
	{
		if (string.IsNullOrEmpty(key) || Failed.Contains(key)) return null;
		Model m;
		if (!Models.TryGetValue(key, out m))
		{
			System.Threading.Tasks.Task<Model> t;
			if (!Loading.TryGetValue(key, out t))
			{
				// With nothing prefetched, Build starts the load itself and shows nothing this
				// frame.
				Loading[key] = System.Threading.Tasks.Task.Run(() => Load(key, matKey));
				return null;
			}
			else if (!t.IsCompleted)
				return null;
			else
			{
				Loading.Remove(key);
				if (t.IsFaulted || t.IsCanceled)
				{
					// A failed garment is tried again after a growing delay, off the thread so this frame is not held, and given up after four failures until the settings are saved again.
					var ex = t.Exception?.GetBaseException();
					LastProblem = ex?.Message ?? "the download timed out";
					Debug.LogWarning("[items] " + key + " failed (" + (Tries.GetValueOrDefault(key) + 1) + "): " + ex);
					// Retries wait 1.5, then 3, then 4.5 seconds; the fourth failure marks the
					// item Failed.
					var tries = Tries[key] = Tries.GetValueOrDefault(key) + 1;
					if (tries >= 4) Failed.Add(key);
					else Loading[key] = System.Threading.Tasks.Task.Run(async () => { await System.Threading.Tasks.Task.Delay(1500 * tries); return await Load(key, matKey); });
					return null;
				}
				// A null result means a 404 or no key, which retrying would not change.
				if (t.Result == null) { Failed.Add(key); Debug.Log("[items] " + key + " is not on the item server"); return null; }
				Models[key] = m = t.Result;
			}
		}
		var go = new GameObject("item " + key);
		go.transform.SetParent(anchor, false);
		// The mesh is shared by every player that wears this garment for as long as the viewer runs.
		Mesh mesh;
		if (!MeshCache.TryGetValue(key, out mesh))
		{
			// 32-bit indices keep garments with more than 65535 vertices whole.
			mesh = new Mesh { name = key, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
			mesh.vertices = m.V; mesh.normals = m.N; mesh.uv = m.UV;
			mesh.subMeshCount = m.Parts.Count;
			for (int i = 0; i < m.Parts.Count; i++) mesh.SetTriangles(m.Parts[i].Tris, i);
			// Tangents need a uv and a normal for every vertex.
			if (m.UV != null && m.UV.Length == m.V.Length && m.N != null && m.N.Length == m.V.Length) mesh.RecalculateTangents();
			mesh.RecalculateBounds();
			MeshCache[key] = mesh;
		}
		go.AddComponent<MeshFilter>().sharedMesh = mesh;
		var mats = new Material[m.Parts.Count];
		for (int i = 0; i < mats.Length; i++) mats[i] = Mat(key, m, m.Parts[i].Mat);
		go.AddComponent<MeshRenderer>().sharedMaterials = mats;
		return go;
	}

	/// One garment's material per part, cached by item and material name.
	private static Material Mat(string key, Model m, string name)
	{
		// A part without a material name is cached under the key followed by "|" and gets the
		// plain white player material.
		var mk = key + "|" + name;
		Material mat;
		if (MatCache.TryGetValue(mk, out mat)) return mat;
		if (name != null && m.Mtls.TryGetValue(name, out var mt))
		{
			var fade = mt.Mode == "cutout" || mt.Mode == "transparent" || mt.Mode == "fade";
			// Opaque materials go through the player shader with its metal, gloss and bump maps; Standard does for anything see-through.
			if (fade) { mat = new Material(Shader.Find("Standard")); mat.color = mt.Kd; }
			else mat = PlayerRig.PlayerMat(null, mt.Kd);
			if (mt.Map != null && m.Tex.TryGetValue(mt.Map, out var b))
			{
				// The diffuse map is read as sRGB and belongs to this material alone, unlike the
				// linear bump and gloss maps, which are shared by content.
				var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
				t.LoadImage(b);
				t.anisoLevel = 4;
				mat.mainTexture = t;
			}
			if (!fade)
			{
				mat.SetFloat("_Metal", mt.Metal);
				mat.SetFloat("_Smooth", mt.Smooth);
				if (mt.Bump != null && m.Tex.TryGetValue(mt.Bump, out var bb)) { mat.SetTexture("_BumpMap", SharedTex(bb, true)); mat.SetFloat("_UseBump", 1); }
				if (mt.Gloss != null && m.Tex.TryGetValue(mt.Gloss, out var bg)) { mat.SetTexture("_GlossMap", SharedTex(bg, true)); mat.SetFloat("_UseGloss", 1); }
			}
			// Set from script, Standard needs _Mode together with its keywords and queue: 2450 is
			// the alpha-test queue and 3000 the transparent one.
			if (mt.Mode == "cutout") { mat.SetFloat("_Mode", 1); mat.SetFloat("_Cutoff", 0.5f); mat.EnableKeyword("_ALPHATEST_ON"); mat.renderQueue = 2450; }
			else if (mt.Mode == "transparent" || mt.Mode == "fade") { mat.SetFloat("_Mode", 2); mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha); mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); mat.SetInt("_ZWrite", 0); mat.EnableKeyword("_ALPHABLEND_ON"); mat.renderQueue = 3000; }
		}
		else mat = PlayerRig.PlayerMat(null, Color.white);
		return MatCache[mk] = mat;
	}
}
