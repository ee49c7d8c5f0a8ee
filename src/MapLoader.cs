/*
 * Builds a playable stadium from packed assets: it reads a scene's meta.json and binary glTF from
 * Pak, turns the glTF images into textures and its materials into exact-shader, baked-shader or
 * Standard materials, then creates one static mesh object per node under a single root, mirroring
 * X to suit Unity's handedness. After the geometry it sets fog, skybox, ambient light, sun, flag
 * texture, marker positions and goal nets from meta.json. Each loaded map is kept in a static list
 * so SetSimple can switch every live map between full and reduced triangle sets. Screen materials
 * found by name are recorded in shared static lists and shown a generated banner or per-screen
 * render textures fed by a video player, which VideoTick copies frames into. _screenMats and
 * _worldDetail are cleared at the start of every Load.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

public static class MapLoader
{
	/// <summary>
	/// Global simple-mode switch: Load applies it to each new map, SetSimple applies it to maps
	/// already loaded.
	/// </summary>
	public static bool Simple;
	/// <summary>
	/// World-space detail tiling written as _DetailWorld on the grass copies made by
	/// FixGrassDetail.
	/// </summary>
	const float GrassTile = 0.62f;
	/// <summary>
	/// Default banner image, loaded lazily by Banner from body/screen_banner.jpg on first use.
	/// </summary>
	static Texture2D _bannerSrc;
	/// <summary>
	/// User-supplied banner image; this class owns it and destroys it when another image replaces
	/// it.
	/// </summary>
	static Texture2D _custom;
	static VideoPlayer _vp;
	/// <summary>
	/// Set only after prepareCompleted accepts the clip, and cleared by StopVideo.
	/// </summary>
	static bool _videoOn;
	/// <summary>
	/// Maps whose root may still exist; entries whose root was destroyed are pruned before each
	/// use.
	/// </summary>
	static readonly List<Map> live = new List<Map>();
	/// <summary>
	/// Lightmap gain for lightmaps flagged true in lightmapHdr; LmGain is used for the others and
	/// for textures named by ownLM. Both are multiplied by the per-lightmap scale in LmGainFor.
	/// </summary>
	public static float HdrGain = 1.15f;
	// -hide a,b,...: pieces whose material name contains any entry start hidden
	static readonly string[] Hide = HideArg();
	public static float LmGain = 0.31830987f;
	/// <summary>
	/// Material names matched by FixGrassDetail.
	/// </summary>
	static readonly Regex _grass = new Regex("field|grass|pitch", RegexOptions.IgnoreCase);

	/// <summary>
	/// Prunes destroyed maps first; ApplySimple itself does nothing for maps without simple data or
	/// already in the requested state.
	/// </summary>
	public static void SetSimple(bool on)
	{
		Simple = on;
		live.RemoveAll(m => m.root == null);
		foreach (var m in live) m.ApplySimple(on);
	}

	/// <summary>
	/// The first "-hide" followed by a value wins; a trailing "-hide" with nothing after it is
	/// ignored because the loop stops one short of the end. Empty entries are dropped, so "-hide
	/// glass,,net" gives glass and net.
	/// </summary>
	static string[] HideArg()
	{
		var args = System.Environment.GetCommandLineArgs();
		for (int i = 0; i < args.Length - 1; i++)
			if (args[i] == "-hide") return args[i + 1].Split(',', System.StringSplitOptions.RemoveEmptyEntries);
		return System.Array.Empty<string>();
	}

	public static string Dir(string scene) => "maps/" + scene;
	/// <summary>
	/// A scene counts as present when its scene.glb is in the pack; meta.json is not checked.
	/// </summary>
	public static bool Has(string scene) => Pak.Has(Dir(scene) + "/scene.glb");
	static string PathIn(string dir, string f) => dir + "/" + f;

	/// <summary>
	/// Runs in a fixed order: meta and lightmaps, the exact-mode decision, textures, materials,
	/// probes, nodes, flares, fog, sky, ambient, sun, flag, markers, nets, and finally
	/// registration. Materials must exist before nodes because nodes take them by glTF index, and
	/// probes before nodes because ProbeLight runs while meshes are built.
	/// </summary>
	public static Map Load(string scene)
	{
		// Reads the first three array entries as RGB with alpha 1; anything that is not an array
		// yields the fallback.
		Color ColorOr(object v, Color fallback)
		{
			var a = Json.Arr(v);
			if (a == null) return fallback;
			return new Color((float)Json.Num(a[0], 0), (float)Json.Num(a[1], 0), (float)Json.Num(a[2], 0));
		}
		string dir = Dir(scene);
		// Lightmaps load as linear, mipmapped and clamped. A missing file yields null: in the
		// regular list that material then gets no lightmap, and in the exact list it turns exact
		// mode off.
		Texture2D LinearTex(string file)
		{
			if (file == null || !Pak.Has(PathIn(dir, file))) return null;
			var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, true);
			t.LoadImage(Pak.Bytes(PathIn(dir, file)));
			t.wrapMode = TextureWrapMode.Clamp;
			return t;
		}
		// Screens of the previous map are forgotten, so banner and video updates reach only this
		// map's screens.
		_screenMats.Clear();
		// Each load makes its own materials, so copies made for an earlier map are never hit again.
		_worldDetail.Clear();
		var meta = Json.Obj(Json.Parse(Pak.Text(PathIn(dir, "meta.json"))));
		var map = new Map { meta = meta, root = new GameObject("Map " + scene) };

		var lightmaps = new List<Texture2D>();
		foreach (var o in Json.Arr(Json.Get(meta, "lightmaps")) ?? new List<object>())
			lightmaps.Add(LinearTex(Json.Str(o, null)));

		// Exact mode needs an "exact" block, exactly one exact lightmap per regular lightmap with
		// every file found, and the VRFS/Exact shader. For example, three regular lightmaps with
		// two exact ones leaves the map non-exact.
		var exactMeta = Json.Obj(Json.Get(meta, "exact"));
		var exactMaps = new List<Texture2D>();
		// RGBM range defaults to 4 when the exact block omits rgbmRange.
		float rgbm = exactMeta != null ? (float)Json.Num(Json.Get(exactMeta, "rgbmRange"), 4) : 0f;
		if (exactMeta != null)
			foreach (var o in Json.Arr(Json.Get(exactMeta, "lightmaps")) ?? new List<object>())
				exactMaps.Add(LinearTex(Json.Str(o, null)));
		map.exact = exactMeta != null && exactMaps.Count == lightmaps.Count && !exactMaps.Contains(null);
		var exactShader = Shader.Find("VRFS/Exact");
		if (exactShader == null) map.exact = false;

		// True when any light has type 1 and bake 4. It turns on _AddSun for std/field exact
		// materials and also guides the sun choice further down.
		bool bakedSun = false;
		foreach (var o in Json.Arr(Json.Get(meta, "lights")) ?? new List<object>())
		{
			var l = Json.Obj(o);
			if ((int)Json.Num(Json.Get(l, "type"), -1) == 1 && (int)Json.Num(Json.Get(l, "bake"), 0) == 4) bakedSun = true;
		}

		// In exact mode the camera's Tonemap component is switched off, global anisotropy may drop
		// to 1 and images get anisoLevel 1. Otherwise filtering is forced on with a minimum of 16.
		var tonemap = Camera.main != null ? Camera.main.GetComponent<Tonemap>() : null;
		if (tonemap != null) tonemap.enabled = !map.exact;
		QualitySettings.anisotropicFiltering = map.exact ? AnisotropicFiltering.Enable : AnisotropicFiltering.ForceEnable;
		Texture.SetGlobalAnisotropicFilteringLimits(map.exact ? 1 : 16, 16);

		var lmScale = new List<float>();
		foreach (var o in Json.Arr(Json.Get(meta, "lightmapScale")) ?? new List<object>())
			lmScale.Add((float)Json.Num(o, 1));
		var lmHdr = new List<bool>();
		foreach (var o in Json.Arr(Json.Get(meta, "lightmapHdr")) ?? new List<object>())
			lmHdr.Add(o is bool hdr && hdr);
		// Gain for lightmap i, e.g. lmHdr[0] true and lmScale[0] 2 gives 1.15 × 2 = 2.3. An index
		// outside either list falls back to LmGain and scale 1.
		float LmGainFor(int i) => (i >= 0 && i < lmHdr.Count && lmHdr[i] ? HdrGain : LmGain) * (i >= 0 && i < lmScale.Count ? lmScale[i] : 1f);

		// scene.glb: 12-byte header, the JSON chunk, then the binary chunk; buffer views are copied straight out of it
		var glb = Pak.Bytes(PathIn(dir, "scene.glb"));
		// The JSON chunk length sits right after the 12-byte header, and the JSON text starts at
		// 20, past the chunk's length and type words.
		int jsonLen = System.BitConverter.ToInt32(glb, 12);
		var gltf = Json.Obj(Json.Parse(Encoding.UTF8.GetString(glb, 20, jsonLen)));
		// The binary payload starts past the JSON and the binary chunk's own 8-byte header. For
		// example, jsonLen 1000 puts it at 1028.
		int binStart = 20 + jsonLen + 8;
		var views = Json.Arr(Json.Get(gltf, "bufferViews"));
		var accs = Json.Arr(Json.Get(gltf, "accessors"));
		// Converts a buffer view into an absolute offset inside glb.
		void View(int vi, out int off, out int len)
		{
			var bv = Json.Obj(views[vi]);
			off = binStart + (int)Json.Num(Json.Get(bv, "byteOffset"), 0);
			len = (int)Json.Num(Json.Get(bv, "byteLength"), 0);
		}
		// Copies count × k floats from the start of the accessor's buffer view. The accessor's own
		// byteOffset and any stride are not read, so the data must sit packed at the view start.
		float[] Floats(object acc, int k)
		{
			var a = Json.Obj(accs[(int)Json.Num(acc, 0)]);
			int count = (int)Json.Num(Json.Get(a, "count"), 0);
			View((int)Json.Num(Json.Get(a, "bufferView"), 0), out int off, out _);
			var f = new float[count * k];
			System.Buffer.BlockCopy(glb, off, f, 0, f.Length * 4);
			return f;
		}
		// Copies four bytes per index, so the indices accessor must hold 32-bit integers packed at
		// the start of its view.
		int[] Ints(object acc)
		{
			var a = Json.Obj(accs[(int)Json.Num(acc, 0)]);
			int count = (int)Json.Num(Json.Get(a, "count"), 0);
			View((int)Json.Num(Json.Get(a, "bufferView"), 0), out int off, out _);
			var ix = new int[count];
			System.Buffer.BlockCopy(glb, off, ix, 0, count * 4);
			return ix;
		}

		// Each glTF image is decoded from its buffer view as an sRGB, mipmapped, repeating
		// texture. Outside exact mode it gets anisoLevel 16 and a -0.3 mip bias for sharper
		// distant detail.
		var textures = new List<Texture2D>();
		foreach (var o in Json.Arr(Json.Get(gltf, "images")) ?? new List<object>())
		{
			View((int)Json.Num(Json.Get(Json.Obj(o), "bufferView"), 0), out int off, out int len);
			var png = new byte[len];
			System.Buffer.BlockCopy(glb, off, png, 0, len);
			var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
			tex.LoadImage(png);
			tex.wrapMode = TextureWrapMode.Repeat;
			tex.anisoLevel = map.exact ? 1 : 16;
			tex.mipMapBias = map.exact ? 0f : -0.3f;
			textures.Add(tex);
		}
		var texList = Json.Arr(Json.Get(gltf, "textures")) ?? new List<object>();
		// Follows textureInfo.index to the glTF texture and then its source to the decoded image;
		// a null info gives null.
		Texture2D TexOf(Dictionary<string, object> info)
		{
			if (info == null) return null;
			return textures[(int)Json.Num(Json.Get(Json.Obj(texList[(int)Json.Num(Json.Get(info, "index"), 0)]), "source"), 0)];
		}
		// Applies only when extras.detail is a number (JSON numbers arrive as double) inside the
		// texture list. detailST is scale x, scale y, offset x, offset y, defaulting to 1, 1, 0,
		// 0.
		void Detail(Material m, Dictionary<string, object> ex)
		{
			if (!(Json.Get(ex, "detail") is double di) || (int)di >= textures.Count) return;
			m.SetTexture("_DetailTex", textures[(int)di]);
			m.SetFloat("_UseDetail", 1f);
			var st = Json.Arr(Json.Get(ex, "detailST"));
			if (st != null)
				m.SetVector("_DetailST", new Vector4((float)Json.Num(st[0], 1), (float)Json.Num(st[1], 1), (float)Json.Num(st[2], 0), (float)Json.Num(st[3], 0)));
		}
		// An additive flag wins over alphaMode and goes to queue 3100 with the source factor given
		// by the caller. BLEND goes to 3000 and MASK to cutoff-tested 2450, defaulting the cutoff
		// to 0.5; OPAQUE is left alone. doubleSided true turns culling off.
		void Finish(Material m, Dictionary<string, object> md, Dictionary<string, object> ex, string alpha, BlendMode additiveSrc)
		{
			if (Json.Get(ex, "additive") != null) Blend(m, additiveSrc, BlendMode.One, false, 3100);
			else if (alpha == "BLEND") Blend(m, BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha, false, 3000);
			else if (alpha == "MASK")
			{
				m.SetFloat("_Cutoff", (float)Json.Num(Json.Get(md, "alphaCutoff"), 0.5));
				m.renderQueue = 2450;
			}
			if (Json.Get(md, "doubleSided") is bool ds && ds) m.SetFloat("_Cull", 0f);
		}

		var baked = Shader.Find("VRFS/Baked");
		var screens = new HashSet<Material>();
		var mats = new List<Material>();
		// Materials are appended in glTF order, so mats[i] is glTF material i when nodes look them
		// up later.
		foreach (var o in Json.Arr(Json.Get(gltf, "materials")))
		{
			var md = Json.Obj(o);
			var pbr = Json.Obj(Json.Get(md, "pbrMetallicRoughness"));
			var extras = Json.Obj(Json.Get(md, "extras")) ?? new Dictionary<string, object>();
			var bcf = Json.Arr(pbr == null ? null : Json.Get(pbr, "baseColorFactor"));
			var color = bcf != null ? new Color((float)Json.Num(bcf[0], 0), (float)Json.Num(bcf[1], 0), (float)Json.Num(bcf[2], 0), (float)Json.Num(bcf[3], 0)) : Color.white;
			var emissive = Json.Arr(Json.Get(md, "emissiveFactor"));
			var baseTex = TexOf(Json.Obj(pbr == null ? null : Json.Get(pbr, "baseColorTexture")));
			int lmIndex = (int)Json.Num(Json.Get(extras, "lightmap"), -1);
			string srcShader = Json.Str(Json.Get(extras, "shader"), "");
			object ownLM = Json.Get(extras, "ownLM");
			var lightmap = lmIndex >= 0 && lmIndex < lightmaps.Count ? lightmaps[lmIndex] : null;
			// Treats a source shader under VRFS/ as unlit unless its name mentions bumped or
			// specular.
			bool vrfsUnlit = srcShader.StartsWith("VRFS/", System.StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(srcShader, "bumped|specular", RegexOptions.IgnoreCase);
			bool useBaked = (lightmap != null || ownLM != null) | vrfsUnlit || Json.Get(extras, "unlit") != null;
			string alphaMode = Json.Str(Json.Get(md, "alphaMode"), "OPAQUE");
			var vx = Json.Obj(Json.Get(extras, "vx"));
			Material mat;
			// The exact shader is used only when the map is exact and the material carries a vx
			// block; everything else falls to the baked or Standard paths below.
			if (map.exact && vx != null)
			{
				mat = new Material(exactShader);
				var tint = Json.Arr(Json.Get(vx, "tint"));
				string kind = Json.Str(Json.Get(vx, "k"), "other");
				mat.SetColor("_Color", tint != null ? new Color((float)Json.Num(tint[0], 1), (float)Json.Num(tint[1], 1), (float)Json.Num(tint[2], 1), (float)Json.Num(tint[3], 1)) : Color.white);
				// kind selects features: lmdetail and withbake get brightness and contrast,
				// withbake also gets full diffuse, std and field get metal, gloss and reflection,
				// and field adds a second detail layer.
				if (kind == "lmdetail" || kind == "withbake")
				{
					mat.SetFloat("_UseBC", 1f);
					mat.SetFloat("_Bright", (float)Json.Num(Json.Get(vx, "b"), 1));
					mat.SetFloat("_Contrast", (float)Json.Num(Json.Get(vx, "c"), 1));
				}
				if (kind == "withbake") mat.SetFloat("_Diffuse", 1f);
				bool std = kind == "std" || kind == "field";
				if (std)
				{
					mat.SetFloat("_Metal", (float)Json.Num(Json.Get(vx, "metal"), 0));
					mat.SetFloat("_Diffuse", 0.96f);
					mat.SetFloat("_Gloss", (float)Json.Num(Json.Get(vx, "gloss"), 0.5));
					mat.SetFloat("_Refl", 1f);
					if (Json.Get(vx, "metalMap") is double metalMap && (int)metalMap < textures.Count)
					{
						mat.SetTexture("_MetalMap", textures[(int)metalMap]);
						mat.SetFloat("_UseMetalMap", 1f);
					}
				}
				if (kind == "field") mat.SetFloat("_Detail2", 1f);
				if (std & bakedSun) mat.SetFloat("_AddSun", 1f);
				// A string ownLM with a base texture means the base colour texture is itself the
				// lightmap, so no _MainTex is set.
				if (ownLM is string && baseTex != null)
				{
					mat.SetTexture("_LightMap", baseTex);
					mat.SetFloat("_UseLM", 1f);
				}
				else
				{
					if (baseTex != null) mat.SetTexture("_MainTex", baseTex);
					// Lightmap priority is the exact lightmap at the material's index, then an
					// ownLM number naming a glTF image. Failing both, lit kinds get _Lit, which
					// later makes ProbeLight bake vertex colours.
					if (lmIndex >= 0 && lmIndex < exactMaps.Count)
					{
						mat.SetTexture("_LightMap", exactMaps[lmIndex]);
						mat.SetFloat("_UseLM", 1f);
						mat.SetFloat("_RGBM", rgbm);
					}
					else if (ownLM is double ownExact && (int)ownExact < textures.Count)
					{
						mat.SetTexture("_LightMap", textures[(int)ownExact]);
						mat.SetFloat("_UseLM", 1f);
					}
					else if (kind == "lit" || kind == "withbake" || std)
						mat.SetFloat("_Lit", 1f);
					mat.SetFloat("_Sun", 0f);
				}
				Detail(mat, extras);
				Finish(mat, md, extras, alphaMode, BlendMode.SrcAlpha);
				// Per-material overrides keyed by material name; texMax is given in gamma space
				// and stored linear.
				var fixes = Json.Obj(Json.Get(exactMeta, "fixes"));
				if (fixes != null)
				{
					var fix = Json.Obj(Json.Get(fixes, Json.Str(Json.Get(md, "name"), "")));
					if (fix != null && Json.Get(fix, "texMax") != null)
						mat.SetFloat("_TexMax", Mathf.GammaToLinearSpace((float)Json.Num(Json.Get(fix, "texMax"), 1)));
				}
			}
			else if (useBaked || Json.Get(extras, "additive") != null || alphaMode == "BLEND")
			{
				// Chosen for lightmapped, unlit, additive or BLEND materials.
				mat = new Material(baked);
				// Emission is folded into the base colour because this shader has no separate
				// emissive input here.
				if (emissive != null)
					color += new Color((float)Json.Num(emissive[0], 0), (float)Json.Num(emissive[1], 0), (float)Json.Num(emissive[2], 0), 0f);
				if (ownLM != null && lightmap != null)
				{
					// With both an ownLM and a lightmap, the colour is scaled so its largest
					// channel is at most 2.7, keeping hue. For example, (5.4, 2.7, 1) becomes
					// (2.7, 1.35, 0.5).
					float peak = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
					if (peak > 2.7f) color = new Color(color.r * 2.7f / peak, color.g * 2.7f / peak, color.b * 2.7f / peak, color.a);
				}
				mat.SetColor("_Color", Lin(color));
				if (ownLM is string && baseTex != null)
				{
					mat.SetTexture("_LightMap", baseTex);
					mat.SetFloat("_UseLM", 1f);
				}
				else
				{
					if (baseTex != null) mat.SetTexture("_MainTex", baseTex);
					if (lightmap != null)
					{
						mat.SetTexture("_LightMap", lightmap);
						mat.SetFloat("_UseLM", 1f);
						mat.SetFloat("_LMGain", LmGainFor(lmIndex));
					}
					else if (ownLM is double ownBaked && (int)ownBaked < textures.Count)
					{
						mat.SetTexture("_LightMap", textures[(int)ownBaked]);
						mat.SetFloat("_UseLM", 1f);
						// Textures named by ownLM get plain LmGain, with no per-lightmap scale or
						// HDR choice.
						mat.SetFloat("_LMGain", LmGain);
					}
				}
				Detail(mat, extras);
				Finish(mat, md, extras, alphaMode, BlendMode.One);
			}
			else
			{
				// Fallback for materials with no lightmap, not unlit and not blended: a fairly
				// rough, non-metallic Standard material.
				mat = new Material(Shader.Find("Standard"));
				mat.SetColor("_Color", Lin(color));
				if (baseTex != null) mat.SetTexture("_MainTex", baseTex);
				mat.SetFloat("_Glossiness", 0.15f);
				mat.SetFloat("_Metallic", 0f);
				if (emissive != null)
				{
					mat.EnableKeyword("_EMISSION");
					mat.SetColor("_EmissionColor", new Color((float)Json.Num(emissive[0], 0), (float)Json.Num(emissive[1], 0), (float)Json.Num(emissive[2], 0)));
				}
				if (alphaMode == "MASK")
				{
					mat.SetFloat("_Mode", 1f);
					mat.SetFloat("_Cutoff", (float)Json.Num(Json.Get(md, "alphaCutoff"), 0.5));
					mat.EnableKeyword("_ALPHATEST_ON");
					mat.renderQueue = 2450;
				}
			}
			mat.name = Json.Str(Json.Get(md, "name"), "mat");
			// Screen materials are matched on material name plus source shader. Their texture,
			// lightmap, lighting and detail are cleared and colour set to white; the banner is
			// assigned once a mesh shows their aspect.
			if (_jumbo.IsMatch(mat.name + " " + srcShader))
			{
				mat.SetTexture("_MainTex", null);
				mat.SetFloat("_UseLM", 0f);
				mat.SetFloat("_Lit", 0f);
				mat.SetFloat("_UseDetail", 0f);
				mat.SetColor("_Color", Color.white);
				screens.Add(mat);
			}
			mats.Add(mat);
		}

		// Each probe carries 27 coefficients: nine for red, then nine for green, then nine for
		// blue, as ProbeLight reads them. Positions get X negated like the meshes. Only as many
		// probes as the shorter of the pos and sh lists are read, and an empty result becomes null
		// so later checks skip probe lighting.
		List<(Vector3 pos, float[] sh)> probes = null;
		if (map.exact)
		{
			var probeData = Json.Obj(Json.Get(meta, "probes"));
			if (probeData != null)
			{
				probes = new List<(Vector3 pos, float[] sh)>();
				var posList = Json.Arr(Json.Get(probeData, "pos"));
				var shList = Json.Arr(Json.Get(probeData, "sh"));
				for (int i = 0; i < System.Math.Min(posList.Count, shList.Count); i++)
				{
					var p = Json.Arr(posList[i]);
					var coeffs = Json.Arr(shList[i]);
					var sh = new float[27];
					for (int j = 0; j < 27; j++) sh[j] = (float)Json.Num(coeffs[j], 0);
					probes.Add((new Vector3(-(float)Json.Num(p[0], 0), (float)Json.Num(p[1], 0), (float)Json.Num(p[2], 0)), sh));
				}
				if (probes.Count == 0) probes = null;
			}
		}
		map.probes = probes;

		var meshes = Json.Arr(Json.Get(gltf, "meshes"));
		// simple.json maps a node index, as a string, to a list of [first triangle, triangle
		// count] ranges to drop in simple mode.
		Dictionary<string, object> simple = null;
		if (Pak.Has(PathIn(dir, "simple.json")))
		{
			var simpleJson = Json.Obj(Json.Parse(Pak.Text(PathIn(dir, "simple.json"))));
			simple = Json.Obj(simpleJson == null ? null : Json.Get(simpleJson, "nodes"));
			map.hasSimple = simple != null && simple.Count > 0;
		}
		// Starts at -1 because it is incremented at the top of the loop, giving the first node
		// index 0.
		int node = -1;
		foreach (var o in Json.Arr(Json.Get(gltf, "nodes")))
		{
			node++;
			var nd = Json.Obj(o);
			// Only the first primitive of each mesh is used, and a node without "mesh" falls back
			// to mesh 0.
			var prim = Json.Obj(Json.Arr(Json.Get(Json.Obj(meshes[(int)Json.Num(Json.Get(nd, "mesh"), 0)]), "primitives"))[0]);
			var attr = Json.Obj(Json.Get(prim, "attributes"));
			var mesh = new Mesh { indexFormat = IndexFormat.UInt32 };
			mesh.name = Json.Str(Json.Get(nd, "name"), "m");
			var pos = Floats(Json.Get(attr, "POSITION"), 3);
			// Negating X converts glTF's right-handed space to Unity's left-handed space. The
			// winding swap at the indices keeps the mirrored faces front-facing.
			for (int i = 0; i < pos.Length; i += 3) pos[i] = -pos[i];
			mesh.SetVertices(V3(pos));
			if (Json.Get(attr, "NORMAL") != null)
			{
				var nrm = Floats(Json.Get(attr, "NORMAL"), 3);
				for (int i = 0; i < nrm.Length; i += 3) nrm[i] = -nrm[i];
				mesh.SetNormals(V3(nrm));
			}
			// V2 flips v because glTF and Unity put the texture origin on opposite edges.
			if (Json.Get(attr, "TEXCOORD_0") != null) mesh.SetUVs(0, V2(Floats(Json.Get(attr, "TEXCOORD_0"), 2)));
			if (Json.Get(attr, "TEXCOORD_1") != null) mesh.SetUVs(1, V2(Floats(Json.Get(attr, "TEXCOORD_1"), 2)));
			bool hasColors = false;
			if (Json.Get(attr, "COLOR_0") != null)
			{
				// Vertex colours are read as three floats each, with alpha set to 1.
				var cf = Floats(Json.Get(attr, "COLOR_0"), 3);
				var cols = new Color[cf.Length / 3];
				for (int i = 0; i < cols.Length; i++) cols[i] = new Color(cf[3 * i], cf[3 * i + 1], cf[3 * i + 2], 1f);
				mesh.colors = cols;
				hasColors = true;
			}
			var tris = Ints(Json.Get(prim, "indices"));
			for (int i = 0; i < tris.Length; i += 3) (tris[i + 1], tris[i + 2]) = (tris[i + 2], tris[i + 1]);
			mesh.SetIndices(tris, MeshTopology.Triangles, 0, true);
			var go = new GameObject(mesh.name);
			go.transform.SetParent(map.root.transform, false);
			go.isStatic = true;
			if (map.hasSimple)
			{
				// Drops the listed triangle ranges, clamped to the mesh. For example, ten
				// triangles with range [2, 3] drop triangles 2 to 4 and keep 21 indices. A node is
				// registered only if something was dropped; if everything was, ApplySimple hides
				// the object instead.
				var ranges = Json.Arr(Json.Get(simple, node.ToString()));
				if (ranges != null)
				{
					var drop = new bool[tris.Length / 3];
					foreach (var r in ranges)
					{
						var range = Json.Arr(r);
						int start = (int)Json.Num(range[0], 0), count = (int)Json.Num(range[1], 0);
						for (int i = System.Math.Max(0, start); i < System.Math.Min(drop.Length, start + count); i++) drop[i] = true;
					}
					var kept = new List<int>(tris.Length);
					for (int i = 0; i < drop.Length; i++)
						if (!drop[i]) { kept.Add(tris[3 * i]); kept.Add(tris[3 * i + 1]); kept.Add(tris[3 * i + 2]); }
					if (kept.Count < tris.Length) map.simpleParts.Add((mesh, tris, kept.ToArray(), go));
				}
			}
			go.AddComponent<MeshFilter>().sharedMesh = mesh;
			var mr = go.AddComponent<MeshRenderer>();
			mr.sharedMaterial = mats[(int)Json.Num(Json.Get(prim, "material"), 0)];
			// Pieces hidden by -hide are also taken out of simpleParts, so turning simple mode off
			// cannot bring them back.
			if (Hide.Length != 0 && System.Array.Exists(Hide, h => mr.sharedMaterial.name.IndexOf(h, System.StringComparison.OrdinalIgnoreCase) >= 0))
				{ go.SetActive(false); map.simpleParts.RemoveAll(p => p.go == go); }
			// Probe lighting is baked into vertex colours only for exact-shader materials flagged
			// _Lit, on meshes with no vertex colours of their own and a full set of normals.
			if (map.exact && !hasColors && probes != null && mr.sharedMaterial.shader == exactShader && mr.sharedMaterial.GetFloat("_Lit") > 0.5f && mesh.normals.Length == mesh.vertexCount)
				ProbeLight(mesh, probes);
			FixGrassDetail(mr, mesh);
			if (mr.sharedMaterial.name.StartsWith("gateSideMaterial", System.StringComparison.OrdinalIgnoreCase))
				TeamCircles(mesh, mr, meta);
			// Only the first mesh using a screen material sets its aspect, because afterwards
			// _MainTex is no longer null; each screen material therefore gets one _screenMats
			// entry.
			if (screens.Contains(mr.sharedMaterial) && mr.sharedMaterial.GetTexture("_MainTex") == null)
			{
				float aspect = ScreenAspect(mesh, out bool mirrored);
				_screenMats.Add((mr.sharedMaterial, aspect, mirrored));
				mr.sharedMaterial.SetTexture("_MainTex", Banner(aspect, mirrored));
			}
			// The flag top is taken from a CornerFlag mesh only when its height is between 0.5 and
			// 4; otherwise the Map default stays.
			if (mesh.name.StartsWith("CornerFlag"))
			{
				mesh.RecalculateBounds();
				if (mesh.bounds.size.y > 0.5f && mesh.bounds.size.y < 4f) map.flagTop = mesh.bounds.max.y;
			}
		}

		if (map.exact)
		{
			// Flares exist only in exact mode. Each group shares one texture and material, and
			// each item is [x, y, z, size], drawn as a camera-facing quad. Items with ten or more
			// numbers instead give right and up vectors whose directions set a fixed rotation and
			// whose lengths set the scale.
			foreach (var o in Json.Arr(Json.Get(meta, "flares")) ?? new List<object>())
			{
				var fd = Json.Obj(o);
				string file = Json.Str(Json.Get(fd, "tex"), null);
				if (file == null || !Pak.Has(PathIn(dir, file))) continue;
				var ftex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
				ftex.LoadImage(Pak.Bytes(PathIn(dir, file)));
				ftex.wrapMode = TextureWrapMode.Clamp;
				var fmat = new Material(exactShader) { name = "flare" };
				fmat.SetTexture("_MainTex", ftex);
				fmat.SetFloat("_Cull", 0f);
				var fcol = Json.Arr(Json.Get(fd, "col"));
				if (fcol != null)
					fmat.SetColor("_Color", new Color((float)Json.Num(fcol[0], 1), (float)Json.Num(fcol[1], 1), (float)Json.Num(fcol[2], 1), (float)Json.Num(fcol[3], 1)));
				if (Json.Get(fd, "add") is bool add && add) Blend(fmat, BlendMode.SrcAlpha, BlendMode.One, false, 3100);
				else Blend(fmat, BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha, false, 3050);
				foreach (var it in Json.Arr(Json.Get(fd, "items")) ?? new List<object>())
				{
					var item = Json.Arr(it);
					if (item == null || item.Count < 4) continue;
					var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
					Object.Destroy(quad.GetComponent<Collider>());
					quad.name = "flare";
					quad.transform.SetParent(map.root.transform, false);
					// Flares are switched off in simple mode through simpleOff.
					if (map.hasSimple) map.simpleOff.Add(quad);
					if (Hide.Length != 0 && System.Array.Exists(Hide, h => "flare".IndexOf(h, System.StringComparison.OrdinalIgnoreCase) >= 0))
						{ quad.SetActive(false); map.simpleOff.Remove(quad); }
					quad.transform.position = new Vector3(-(float)Json.Num(item[0], 0), (float)Json.Num(item[1], 0), (float)Json.Num(item[2], 0));
					quad.transform.localScale = Vector3.one * (float)Json.Num(item[3], 1);
					var qr = quad.GetComponent<MeshRenderer>();
					qr.sharedMaterial = fmat;
					qr.shadowCastingMode = ShadowCastingMode.Off;
					qr.receiveShadows = false;
					if (item.Count >= 10)
					{
						var right = new Vector3(-(float)Json.Num(item[4], 0), (float)Json.Num(item[5], 0), (float)Json.Num(item[6], 0));
						var up = new Vector3(-(float)Json.Num(item[7], 0), (float)Json.Num(item[8], 0), (float)Json.Num(item[9], 0));
						quad.transform.rotation = Quaternion.LookRotation(Vector3.Cross(right.normalized, up.normalized), up.normalized);
						quad.transform.localScale = new Vector3(right.magnitude, up.magnitude, 1f);
					}
					else quad.AddComponent<FaceCamera>();
				}
			}
		}

		var fog = Json.Obj(Json.Get(meta, "fog"));
		// Fog is on only when meta.fog.on is literally true.
		RenderSettings.fog = fog != null && Json.Get(fog, "on") is bool fogOn && fogOn;
		if (RenderSettings.fog)
		{
			var fc = Json.Arr(Json.Get(fog, "color"));
			RenderSettings.fogColor = fc != null ? new Color((float)Json.Num(fc[0], 0), (float)Json.Num(fc[1], 0), (float)Json.Num(fc[2], 0)) : Color.gray;
			int mode = (int)Json.Num(Json.Get(fog, "mode"), 3);
			// Mode 2 is exponential, 1 linear and anything else exponential squared, with 3 as the
			// default. The end distance is never below 300.
			RenderSettings.fogMode = mode == 2 ? FogMode.Exponential : mode == 1 ? FogMode.Linear : FogMode.ExponentialSquared;
			RenderSettings.fogDensity = (float)Json.Num(Json.Get(fog, "density"), 0.0005);
			RenderSettings.fogStartDistance = (float)Json.Num(Json.Get(fog, "start"), 0);
			RenderSettings.fogEndDistance = Mathf.Max(300f, (float)Json.Num(Json.Get(fog, "end"), 300));
		}

		var sky = Json.Obj(Json.Get(meta, "sky"));
		string pano = sky != null ? Json.Str(Json.Get(sky, "pano"), null) : null;
		// The panorama is decoded twice: once without mipmaps for the Panoramic skybox, and once
		// mipmapped and repeating as the global _ExactSky texture.
		if (pano != null && Pak.Has(PathIn(dir, pano)))
		{
			var skyTex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
			skyTex.LoadImage(Pak.Bytes(PathIn(dir, pano)));
			var skyMat = new Material(Shader.Find("Skybox/Panoramic"));
			skyMat.SetTexture("_MainTex", skyTex);
			RenderSettings.skybox = skyMat;
			var exactSky = new Texture2D(2, 2, TextureFormat.RGBA32, true);
			exactSky.LoadImage(Pak.Bytes(PathIn(dir, pano)));
			exactSky.wrapMode = TextureWrapMode.Repeat;
			Shader.SetGlobalTexture("_ExactSky", exactSky);
			// _ExactSkyP holds x = rotation in radians and y = brightness; the default is (0, 1,
			// 0, 0).
			Shader.SetGlobalVector("_ExactSkyP", new Vector4(0f, 1f, 0f, 0f));
			if (map.exact)
			{
				float exposure = (float)Json.Num(Json.Get(sky, "exposure"), 1);
				float rotation = (float)Json.Num(Json.Get(sky, "rotation"), 0);
				skyMat.SetFloat("_Exposure", exposure);
				skyMat.SetFloat("_Rotation", -rotation);
				var rawTint = Json.Arr(Json.Get(sky, "rawTint"));
				if (rawTint != null)
					skyMat.SetColor("_Tint", new Color((float)Json.Num(rawTint[0], 0), (float)Json.Num(rawTint[1], 0), (float)Json.Num(rawTint[2], 0)));
				// The red channel of rawTint sets the brightness gain. For example, 0.5 becomes
				// about 0.214 linear, giving a gain of about 0.43; without rawTint the gain is 1.
				float tintGain = rawTint != null ? Mathf.GammaToLinearSpace((float)Json.Num(rawTint[0], 0.5)) * 2f : 1f;
				Shader.SetGlobalVector("_ExactSkyP", new Vector4(-rotation * Mathf.Deg2Rad, exposure * tintGain, 0f, 0f));
			}
		}
		else
		{
			var faces = sky != null ? Json.Obj(Json.Get(sky, "faces")) : null;
			// A six-sided skybox is built only when all six faces are listed; otherwise there is
			// none.
			if (faces != null && faces.Count == 6)
			{
				var skyMat = new Material(Shader.Find("Skybox/6 Sided"));
				foreach (var (prop, face) in new[] { ("_FrontTex", "pz"), ("_BackTex", "nz"), ("_LeftTex", "px"), ("_RightTex", "nx"), ("_UpTex", "py"), ("_DownTex", "ny") })
				{
					var ft = new Texture2D(2, 2);
					ft.LoadImage(Pak.Bytes(PathIn(dir, Json.Str(Json.Get(faces, face), null))));
					ft.wrapMode = TextureWrapMode.Clamp;
					skyMat.SetTexture(prop, ft);
				}
				RenderSettings.skybox = skyMat;
			}
			else RenderSettings.skybox = null;
		}
		RenderSettings.defaultReflectionMode = DefaultReflectionMode.Skybox;
		// Refreshes ambient and reflection data so the new skybox is picked up as the reflection
		// source.
		DynamicGI.UpdateEnvironment();
		map.background = RenderSettings.fog ? RenderSettings.fogColor : new Color(0.04f, 0.06f, 0.1f);

		var amb = Json.Obj(Json.Get(meta, "ambient"));
		// Ambient light is trilight, with each colour scaled by 2.2. The sky colour is the
		// midpoint of equator and sky plus a small fixed lift, and ground defaults to half the
		// equator.
		RenderSettings.ambientMode = AmbientMode.Trilight;
		var equator = ColorOr(amb != null ? Json.Get(amb, "equator") : null, new Color(0.3f, 0.3f, 0.33f));
		RenderSettings.ambientEquatorColor = equator * 2.2f;
		RenderSettings.ambientSkyColor = Color.Lerp(equator, ColorOr(amb != null ? Json.Get(amb, "sky") : null, equator), 0.5f) * 2.2f + new Color(0.15f, 0.15f, 0.17f);
		RenderSettings.ambientGroundColor = ColorOr(amb != null ? Json.Get(amb, "ground") : null, equator * 0.5f) * 2.2f;

		Dictionary<string, object> sunDef = null;
		foreach (var o in Json.Arr(Json.Get(meta, "lights")) ?? new List<object>())
		{
			var l = Json.Obj(o);
			if ((int)Json.Num(Json.Get(l, "type"), -1) != 1) continue;
			// The first directional light (type 1) is kept. In exact mode a later bake-4 light
			// replaces a chosen one that is not bake 4; && binds tighter than ||.
			if (sunDef == null || map.exact && (int)Json.Num(Json.Get(l, "bake"), 0) == 4 && (int)Json.Num(Json.Get(sunDef, "bake"), 0) != 4)
				sunDef = l;
		}
		var sun = new GameObject("Sun").AddComponent<Light>();
		sun.transform.SetParent(map.root.transform, false);
		sun.type = LightType.Directional;
		sun.shadows = LightShadows.Soft;
		sun.shadowStrength = 0.6f;
		if (sunDef != null)
		{
			var sunDir = Json.Arr(Json.Get(sunDef, "dir"));
			var fwd = new Vector3(-(float)Json.Num(sunDir[0], 0), (float)Json.Num(sunDir[1], 0), (float)Json.Num(sunDir[2], 0));
			// A zero direction falls back to straight down. Outside exact mode intensity is
			// clamped to 0.6–1.4.
			sun.transform.rotation = Quaternion.LookRotation(fwd.sqrMagnitude > 0f ? fwd : Vector3.down);
			sun.color = ColorOr(Json.Get(sunDef, "color"), Color.white);
			float intensity = (float)Json.Num(Json.Get(sunDef, "intensity"), 1);
			sun.intensity = map.exact ? intensity : Mathf.Clamp(intensity, 0.6f, 1.4f);
		}
		else
		{
			// Default sun when meta.json defines no directional light.
			sun.transform.rotation = Quaternion.Euler(55f, -30f, 0f);
			sun.intensity = 1f;
		}
		RenderSettings.sun = sun;

		string flag = Json.Str(Json.Get(meta, "flag"), null);
		if (flag != null && Pak.Has(PathIn(dir, flag)))
		{
			map.flagTex = new Texture2D(2, 2);
			map.flagTex.LoadImage(Pak.Bytes(PathIn(dir, flag)));
			map.flagTex.wrapMode = TextureWrapMode.Clamp;
		}

		var markers = Json.Obj(Json.Get(meta, "markers"));
		if (markers != null)
		{
			foreach (var kv in markers)
			{
				// Keys are compared lowercased. "cornerflag" or "cornerflag (n)" adds a flag
				// position, "vrfs_goal_standard (red)" or "(blue)" adds a goal position, and other
				// markers are ignored.
				string key = kv.Key.ToLowerInvariant();
				foreach (var o in Json.Arr(kv.Value))
				{
					var pt = Json.Arr(o);
					var at = new Vector3(-(float)Json.Num(pt[0], 0), (float)Json.Num(pt[1], 0), (float)Json.Num(pt[2], 0));
					if (Regex.IsMatch(key, @"^cornerflag( \(\d+\))?$")) map.flags.Add(at);
					else if (Regex.IsMatch(key, @"^vrfs_goal_standard \((red|blue)\)$")) map.goals.Add(at);
				}
			}
		}
		// Cloth children are attached only after every marker is read, so CornerFlag.Attach
		// receives the complete flag list.
		foreach (Transform child in map.root.transform)
			if (child.name.EndsWith(" cloth")) CornerFlag.Attach(child.gameObject, map.flags);

		var nets = Json.Obj(Json.Get(meta, "nets"));
		if (nets != null)
		{
			Texture2D netTex = null;
			var netTexDef = Json.Obj(Json.Get(nets, "tex"));
			string netFile = netTexDef != null ? Json.Str(Json.Get(netTexDef, "file"), null) : null;
			if (netFile != null && Pak.Has(PathIn(dir, netFile)))
			{
				netTex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
				netTex.LoadImage(Pak.Bytes(PathIn(dir, netFile)));
			}
			foreach (var o in Json.Arr(Json.Get(nets, "goals")) ?? new List<object>())
			{
				var gd = Json.Obj(o);
				var gp = Json.Arr(Json.Get(gd, "pos"));
				var gout = Json.Arr(Json.Get(gd, "out"));
				// Goal dimensions default to 7.32 wide, 2.44 high and 2 deep; the net texture may
				// be null.
				GoalNet.Build(map.root.transform,
					new Vector3(-(float)Json.Num(gp[0], 0), (float)Json.Num(gp[1], 0), (float)Json.Num(gp[2], 0)),
					new Vector3(-(float)Json.Num(gout[0], 0), (float)Json.Num(gout[1], 0), (float)Json.Num(gout[2], 0)),
					(float)Json.Num(Json.Get(gd, "width"), 7.32), (float)Json.Num(Json.Get(gd, "height"), 2.44), (float)Json.Num(Json.Get(gd, "depth"), 2), netTex);
			}
		}

		// Registers the map, applies the current simple mode and, while a video plays, rebuilds
		// render textures for the new screen materials.
		live.RemoveAll(m => m.root == null);
		live.Add(map);
		if (Simple) map.ApplySimple(true);
		if (_videoOn) VideoScreens();
		return map;
	}

	/// <summary>
	/// Switches large flat grass meshes to a world-space detail copy when the UV-based detail
	/// tiling looks wrong. cells is the mesh width divided by the UV span times the detail scale.
	/// For example, width 100, U from 0 to 10 and scale 8 give 1.25, which is kept; a span of 1
	/// gives 100 and is replaced. A zero span counts as 999 and is replaced.
	/// </summary>
	static void FixGrassDetail(MeshRenderer mr, Mesh mesh)
	{
		var m = mr.sharedMaterial;
		if (m == null || m.shader.name != "VRFS/Baked" || m.GetFloat("_UseDetail") < 0.5f || !_grass.IsMatch(m.name)) return;
		var b = mesh.bounds; // local space: grounds are baked local, so wide and flat is all that distinguishes them
		// Meshes taller than 3 or under 400 square units of footprint are skipped.
		if (b.size.y > 3f || b.size.x * b.size.z < 400f) return;
		var uv = mesh.uv;
		if (uv.Length == 0) return;
		float lo = float.MaxValue, hi = float.MinValue;
		foreach (var p in uv) { if (p.x < lo) lo = p.x; if (p.x > hi) hi = p.x; }
		float span = Mathf.Abs(hi - lo) * Mathf.Abs(m.GetVector("_DetailST").x);
		float cells = span > 0f ? b.size.x / span : 999f;
		if (cells > 0.25f && cells < 1.6f) return;
		// One copy per source material, cached until the next map load.
		if (!_worldDetail.TryGetValue(m, out var w)) { w = new Material(m) { name = m.name + " (world detail)" }; w.SetFloat("_DetailWorld", GrassTile); _worldDetail[m] = w; }
		mr.sharedMaterial = w;
	}

	/// <summary>
	/// Finds the four probes nearest the mesh bounds centre with a small insertion sort, so one
	/// probe set serves every vertex. Each vertex's normal is evaluated against each probe and
	/// blended by inverse distance, with the distance floored at 0.05. For example, probes at 1 and
	/// 3 weigh 1 and 0.33, or 75% and 25%. Unused slots keep index -1 and are skipped, and negative
	/// channels are clamped to 0.
	/// </summary>
	public static void ProbeLight(Mesh mesh, List<(Vector3 pos, float[] sh)> probes)
	{
		var v = mesh.vertices; var n = mesh.normals;
		var col = new Color[v.Length];
		var k = new (float d2, int i)[4];
		mesh.RecalculateBounds();
		var c = mesh.bounds.center;
		for (int j = 0; j < 4; j++) k[j] = (float.MaxValue, -1);
		for (int i = 0; i < probes.Count; i++) // nearest 4 by distance
		{
			var d = (probes[i].pos - c).sqrMagnitude;
			if (d < k[3].d2) { k[3] = (d, i); for (int j = 3; j > 0 && k[j].d2 < k[j - 1].d2; j--) (k[j], k[j - 1]) = (k[j - 1], k[j]); }
		}
		for (int vi = 0; vi < v.Length; vi++)
		{
			var d = n[vi].normalized;
			// real SH9 basis
			float x = d.x, y = d.y, z = d.z;
			// Basis order is constant, then y, z, x, then the five quadratic terms; the
			// coefficient arrays must follow this order.
			float[] b = { .282095f, .488603f * y, .488603f * z, .488603f * x, 1.092548f * x * y, 1.092548f * y * z, .315392f * (3f * z * z - 1f), 1.092548f * x * z, .546274f * (x * x - y * y) };
			float r = 0, g = 0, bl = 0, w = 0;
			for (int j = 0; j < 4; j++) if (k[j].i >= 0)
			{
				var p = k[j]; var wj = 1f / Mathf.Max(.05f, Mathf.Sqrt(p.d2));
				var sh = probes[p.i].sh;
				float rr = 0, gg = 0, bb = 0;
				for (int t = 0; t < 9; t++) { rr += sh[t] * b[t]; gg += sh[9 + t] * b[t]; bb += sh[18 + t] * b[t]; }
				r += rr * wj; g += gg * wj; bl += bb * wj; w += wj;
			}
			col[vi] = w > 0 ? new Color(Mathf.Max(0, r / w), Mathf.Max(0, g / w), Mathf.Max(0, bl / w), 1f) : Color.black;
		}
		mesh.colors = col;
	}
	// The same distance-weighted blend of the nearest four probes, at one point.
	public static void ProbeAt(Map map, Vector3 at, Vector4[] sh)
	{
		var probes = map.probes;
		var k = new (float d2, int i)[4];
		for (int j = 0; j < 4; j++) k[j] = (float.MaxValue, -1);
		for (int i = 0; i < probes.Count; i++)
		{
			var d = (probes[i].pos - at).sqrMagnitude;
			if (d < k[3].d2) { k[3] = (d, i); for (int j = 3; j > 0 && k[j].d2 < k[j - 1].d2; j--) (k[j], k[j - 1]) = (k[j - 1], k[j]); }
		}
		for (int t = 0; t < 9; t++) sh[t] = Vector4.zero;
		float w = 0;
		for (int j = 0; j < 4; j++) if (k[j].i >= 0)
		{
			var wj = 1f / Mathf.Max(.05f, Mathf.Sqrt(k[j].d2));
			var p = probes[k[j].i].sh;
			w += wj;
			for (int t = 0; t < 9; t++) sh[t] += new Vector4(p[t], p[9 + t], p[18 + t], 0) * wj;
		}
		if (w > 0) for (int t = 0; t < 9; t++) sh[t] /= w;
	}
	static float ScreenAspect(Mesh m, out bool mirrored)
	{
		// Aspect from the first usable triangle: texture-space edges vs world-space edges. Also says whether the UVs are mirrored.
		mirrored = true;
		// Solves each triangle for dP/du and dP/dv and returns the ratio of their lengths. For
		// example, an 8 by 2 screen mapped across the full UV square gives 4. Triangles degenerate
		// in UV or giving a ratio outside 0.2–12 are skipped, and the fallback is 16:9. mirrored
		// comes from the last triangle examined, or stays true if none was usable.
		var v = m.vertices; var uv = m.uv; var t = m.triangles;
		if (t.Length < 3 || uv.Length != v.Length) return 16f / 9f;
		for (int k = 0; k + 2 < t.Length; k += 3)
		{
			var p0 = v[t[k]]; var a = v[t[k + 1]] - p0; var b = v[t[k + 2]] - p0;
			var q0 = uv[t[k]]; var pu = uv[t[k + 1]] - q0; var pv = uv[t[k + 2]] - q0;
			float det = pu.x * pv.y - pv.x * pu.y; if (Mathf.Abs(det) < 1e-8f) continue;
			var dpdu = (a * pv.y - b * pu.y) / det; var dpdv = (b * pu.x - a * pv.x) / det;
			mirrored = Vector3.Dot(Vector3.Cross(dpdu, dpdv), Vector3.Cross(a, b)) > 0;
			float r = dpdu.magnitude / Mathf.Max(1e-5f, dpdv.magnitude);
			if (r > 0.2f && r < 12f) return r;
		}
		return 16f / 9f;
	}
	// The board image from its bytes; anything that does not decode, under 64x32 or over 8192 on a
	// side is dropped and the banner stays as it is.
	public static void SetBannerBytes(byte[] data)
	{
		var tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
		// Pixels stay readable because Banner samples them with GetPixelBilinear.
		if (!tex.LoadImage(data, false) || tex.width < 64 || tex.height < 32 || tex.width > 8192 || tex.height > 8192) { Object.Destroy(tex); return; }
		SetBannerSource(tex);
	}
	/// <summary>
	/// Takes ownership of t and stops any video. Passing the current image only reassigns cached
	/// banners; a new image destroys the old one and every cached banner, which Banner then
	/// rebuilds lazily per aspect.
	/// </summary>
	public static void SetBannerSource(Texture2D t)
	{
		StopVideo();
		if (_custom == t) { foreach (var e in _screenMats) if (e.mat) e.mat.SetTexture("_MainTex", Banner(e.aspect, e.mirrored)); return; }
		if (_custom) Object.Destroy(_custom);
		_custom = t;
		foreach (var b in _banners.Values) if (b) Object.Destroy(b);
		_banners.Clear();
		foreach (var e in _screenMats) if (e.mat) e.mat.SetTexture("_MainTex", Banner(e.aspect, e.mirrored));
	}
	const float BannerPlain = 0.165f;
	/// <summary>
	/// Reflects a distance into 0–0.165 with period 0.33, e.g. 0.4 gives 0.07 and 0.25 gives 0.08.
	/// </summary>
	static float Fold(float d) { float f = d % 0.33f; return f > BannerPlain ? 0.33f - f : f; }

	/// <summary>
	/// The player survives scene loads and renders through the API only. Preparation is
	/// asynchronous: clips over 301 seconds or narrower than 32 pixels are refused, and any error
	/// stops playback.
	/// </summary>
	public static void SetBannerVideo(string path)
	{
		StopVideo();
		var g = new GameObject("ScreenVideo"); Object.DontDestroyOnLoad(g);
		_vp = g.AddComponent<VideoPlayer>();
		_vp.playOnAwake = false; _vp.source = VideoSource.Url; _vp.url = path; _vp.isLooping = true; _vp.skipOnDrop = true;
		_vp.audioOutputMode = VideoAudioOutputMode.None;
		_vp.renderMode = VideoRenderMode.APIOnly;
		_vp.errorReceived += (v, msg) => { Debug.LogWarning("[board] video: " + msg); StopVideo(); };
		_vp.prepareCompleted += v => // validate before playing
		{
			if (v.length > 301 || v.width < 32) { Debug.LogWarning("[board] video refused (" + v.length.ToString("0") + " s, " + v.width + "x" + v.height + ")"); StopVideo(); return; }
			v.Play(); _videoOn = true; VideoScreens();
			Debug.Log("[board] video playing " + v.width + "x" + v.height + ", " + v.length.ToString("0") + " s");
		};
		_vp.Prepare();
	}
	static void StopVideo()
	{
		// Banners are restored only if a video was actually showing.
		bool was = _videoOn; _videoOn = false;
		if (_vp) Object.Destroy(_vp.gameObject); _vp = null;
		foreach (var e in _vScreens) { if (e.rt) { e.rt.Release(); Object.Destroy(e.rt); } }
		_vScreens.Clear();
		if (was) foreach (var e in _screenMats) if (e.mat) e.mat.SetTexture("_MainTex", Banner(e.aspect, e.mirrored));
	}
	static void VideoScreens()
	{
		foreach (var e in _vScreens) if (e.rt) { e.rt.Release(); Object.Destroy(e.rt); }
		_vScreens.Clear();
		foreach (var e in _screenMats) if (e.mat)
		{
			// One 1024-wide render texture per screen material, its height from the aspect clamped
			// to 64–2048, so aspect 4 gives 256.
			int w = 1024, h = Mathf.Clamp(Mathf.RoundToInt(w / e.aspect), 64, 2048);
			var rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { wrapMode = TextureWrapMode.Clamp, useMipMap = true, autoGenerateMips = true, anisoLevel = 4 };
			rt.Create();
			e.mat.SetTexture("_MainTex", rt);
			_vScreens.Add((e.mat, rt, e.mirrored));
		}
	}
	// Fits the current video frame inside each screen's target, centred and keeping its aspect; mirrored screens get the frame flipped.
	public static void VideoTick()
	{
		// Needs calling every frame while a video plays; the active render texture is restored
		// afterwards.
		if (!_videoOn || _vp == null || _vp.texture == null || _vScreens.Count == 0) return;
		var vt = _vp.texture; float va = (float)vt.width / Mathf.Max(1, vt.height);
		var prev = RenderTexture.active;
		foreach (var e in _vScreens) if (e.rt)
		{
			int w = e.rt.width, h = e.rt.height;
			// Letterboxes the frame: a 16:9 video in a 1024×256 target gives dh 576, which exceeds
			// 256, so the frame is drawn 455 by 256 and centred.
			float s = w, dh = w / va;
			if (dh > h) { dh = h; s = h * va; }
			RenderTexture.active = e.rt;
			GL.Clear(true, true, new Color(0.031f, 0.031f, 0.035f));
			GL.PushMatrix(); GL.LoadPixelMatrix(0, w, h, 0);
			Graphics.DrawTexture(new Rect((w - s) / 2, (h - dh) / 2, s, dh), vt, e.mirrored ? new Rect(1, 0, -1, 1) : new Rect(0, 0, 1, 1), 0, 0, 0, 0);
			GL.PopMatrix();
		}
		RenderTexture.active = prev;
	}

	static Texture2D Banner(float aspect, bool mirrored)
	{
		// Cache key is aspect × 20 rounded, positive when mirrored and negative otherwise, so 1.78
		// unmirrored gives -36.
		var k = Mathf.RoundToInt(aspect * 20f) * (mirrored ? 1 : -1);
		if (_banners.TryGetValue(k, out var b)) return b;
		if (_bannerSrc == null) { _bannerSrc = new Texture2D(2, 2, TextureFormat.RGB24, false); if (Pak.Has("body/screen_banner.jpg")) _bannerSrc.LoadImage(Pak.Bytes("body/screen_banner.jpg")); }
		const int W = 1024;
		int H = Mathf.Clamp(Mathf.RoundToInt(W / aspect), 64, 2048);
		var px = new Color32[W * H];
		var src = _custom ? _custom : _bannerSrc;
		float sa = (float)src.width / src.height;
		// The source is fitted inside a W×H image and centred. With the default banner, rows above
		// or below the image are folded back into its edge strips so there is no border; a custom
		// image gets dark bars instead.
		float sw = W, sh = W / sa; if (sh > H) { sh = H; sw = H * sa; }
		float x0 = (W - sw) / 2, y0 = (H - sh) / 2;
		var clear = new Color32(8, 8, 9, 255);
		for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
		{
			float u = (x + .5f - x0) / sw, v = (y + .5f - y0) / sh;
			if (mirrored) u = 1f - u;
			if (!_custom)
			{
				if (v < 0) v = Fold(-v);
				else if (v > 1) v = 1f - Fold(v - 1f);
			}
			px[y * W + x] = u >= 0 && u <= 1 && v >= 0 && v <= 1 ? (Color32)src.GetPixelBilinear(u, v) : clear;
		}
		// Stored mipmapped and clamped, and cached until the banner source changes.
		var t = new Texture2D(W, H, TextureFormat.RGB24, true) { wrapMode = TextureWrapMode.Clamp, anisoLevel = 4 };
		t.SetPixels32(px); t.Apply(true);
		return _banners[k] = t;
	}

	// Splits the gate-side mesh by side into two submeshes, each tinted in its team colour.
	static void TeamCircles(Mesh mesh, MeshRenderer mr, Dictionary<string, object> meta)
	{
		// Each team material is a copy of the current material with a flat colour and lightmap,
		// lighting and detail turned off.
		Material Team(Color col) { var g = new Material(mr.sharedMaterial); g.name = "gateSide " + col; g.SetColor("_Color", col); g.SetFloat("_UseLM", 0); g.SetFloat("_Lit", 0); g.SetFloat("_UseDetail", 0); return g; }
		var v = mesh.vertices; var t = mesh.triangles;
		var blue = new List<int>(); var red = new List<int>(); // world +x is blue
		// Each triangle goes by the sign of its centroid's local X.
		for (int i = 0; i + 2 < t.Length; i += 3)
			(((v[t[i]] + v[t[i + 1]] + v[t[i + 2]]) / 3f).x >= 0 ? blue : red).AddRange(new[] { t[i], t[i + 1], t[i + 2] });
		mesh.subMeshCount = 2;
		mesh.SetTriangles(blue, 0); mesh.SetTriangles(red, 1);
		mr.sharedMaterials = new Material[] { Team(PlayerRig.Blue), Team(PlayerRig.Red) };
	}

	static Color Lin(Color c)
	{
		// In linear projects the colour is converted to gamma values; in gamma projects it passes
		// through unchanged.
		if (QualitySettings.activeColorSpace != ColorSpace.Linear) return c;
		return new Color(Mathf.LinearToGammaSpace(c.r), Mathf.LinearToGammaSpace(c.g), Mathf.LinearToGammaSpace(c.b), c.a);
	}

	/// <summary>
	/// Sets the blend factors, depth writing and render queue through shader properties the shaders
	/// here expose.
	/// </summary>
	static void Blend(Material m, BlendMode src, BlendMode dst, bool zwrite, int queue)
	{
		m.SetFloat("_SrcBlend", (int)src);
		m.SetFloat("_DstBlend", (int)dst);
		m.SetFloat("_ZWrite", zwrite ? 1 : 0);
		m.renderQueue = queue;
	}

	static Vector3[] V3(float[] f)
	{
		var a = new Vector3[f.Length / 3];
		for (int i = 0; i < a.Length; i++) a[i] = new Vector3(f[3 * i], f[3 * i + 1], f[3 * i + 2]);
		return a;
	}

	static Vector2[] V2(float[] f)
	{
		var a = new Vector2[f.Length / 2];
		// Flips v as described where texture coordinates are read.
		for (int i = 0; i < a.Length; i++) a[i] = new Vector2(f[2 * i], 1f - f[2 * i + 1]);
		return a;
	}

	// world-space detail copies of grass materials, shared within a load
	static readonly Dictionary<Material, Material> _worldDetail = new Dictionary<Material, Material>();
	/// <summary>
	/// Generated banners keyed as in Banner, destroyed whenever the banner source changes.
	/// </summary>
	static readonly Dictionary<int, Texture2D> _banners = new Dictionary<int, Texture2D>();
	// screen materials: blanked at load, then given the banner or the video
	static readonly Regex _jumbo = new Regex("jumbotron|lcd display|screens_off", RegexOptions.IgnoreCase);
	/// <summary>
	/// Each screen material with the aspect and mirroring found for its mesh, used to rebuild
	/// banners or video targets.
	/// </summary>
	static readonly List<(Material mat, float aspect, bool mirrored)> _screenMats = new List<(Material, float, bool)>();
	/// <summary>
	/// Render textures made for the video, one per screen material, released on every rebuild or
	/// stop.
	/// </summary>
	static readonly List<(Material mat, RenderTexture rt, bool mirrored)> _vScreens = new List<(Material, RenderTexture, bool)>();

	/// <summary>
	/// State of one loaded map, kept alive by the live list until its root is destroyed.
	/// </summary>
	public class Map
	{
		public bool hasSimple;
		public bool simpleOn;
		public bool exact;
		public List<(Vector3 pos, float[] sh)> probes;
		public GameObject root;
		public Dictionary<string, object> meta;
		public Color background;
		public Texture2D flagTex;
		/// <summary>
		/// For each reduced node, the shared mesh with its full and reduced index arrays.
		/// </summary>
		public List<(Mesh mesh, int[] full, int[] simple, GameObject go)> simpleParts = new List<(Mesh, int[], int[], GameObject)>();
		public List<GameObject> simpleOff = new List<GameObject>();
		/// <summary>
		/// Default flag height, used when no CornerFlag mesh of plausible size is found.
		/// </summary>
		public float flagTop = 1.55f;
		public List<Vector3> flags = new List<Vector3>();
		public List<Vector3> goals = new List<Vector3>();

		/// <summary>
		/// Nodes whose reduced set is empty are hidden rather than given no triangles, and
		/// simpleOff objects are hidden while simple mode is on.
		/// </summary>
		public void ApplySimple(bool on)
		{
			if (!hasSimple || on == simpleOn) return;
			simpleOn = on;
			foreach (var p in simpleParts)
			{
				if (p.go == null) continue;
				if (p.simple.Length == 0) p.go.SetActive(!on);
				else p.mesh.SetIndices(on ? p.simple : p.full, MeshTopology.Triangles, 0, true);
			}
			foreach (var g in simpleOff) if (g != null) g.SetActive(!on);
		}
	}
}
