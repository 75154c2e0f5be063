using System.Collections.Generic;
using UnityEngine;

namespace MoreGamemodes
{
	// Tiny procedural sprites so the game's icon slots can carry a payload mark
	// without shipping art.
	internal static class Icons
	{
		// letter bitmaps, 3x5: filled / not filled
		private static readonly Dictionary<char, string[]> Font = new Dictionary<char, string[]> {
			{'P', new[]{"fff","f.f","fff","f..","f.."}}, {'A', new[]{"fff","f.f","fff","f.f","f.f"}},
			{'Y', new[]{"f.f","f.f",".f.",".f.",".f."}}, {'L', new[]{"f..","f..","f..","f..","fff"}},
			{'O', new[]{"fff","f.f","f.f","f.f","fff"}}, {'D', new[]{"ff.","f.f","f.f","f.f","ff."}}
		};
		private static readonly string[] Arrow = new[] { "..f..", "..f..", "f.f.f", ".fff.", "..f.." };

		// a = transparent outside the coin, b rim, c and d face, e panel behind the
		// text, f glyphs
		private static readonly Dictionary<char, Color32> Palette = new Dictionary<char, Color32> {
			{'a', new Color32(0x6d,0xf7,0x6d,0)}, {'b', new Color32(0x6d,0xf7,0x6d,255)},
			{'c', new Color32(0x6d,0xf7,0x6d,145)}, {'d', new Color32(0x6d,0xf7,0x6d,128)},
			{'e', new Color32(0x6b,0xf7,0x6b,128)}, {'f', new Color32(0xde,0xff,0xb5,255)}
		};

		// the admin icon blended into the scriptie icon along the diagonal, built
		// once and kept
		private static Sprite adminOrScriptie;
		public static Sprite AdminOrScriptie(Sprite admin, Sprite scriptie)
		{
			// Only a built blend is cached. When either input is null the other is returned, and
			// the next call tries again.
			if (adminOrScriptie != null) return adminOrScriptie;
			if (admin == null || scriptie == null) return admin ?? scriptie;
			Texture2D a = Read(admin), s = Read(scriptie);
			int w = Mathf.Min(a.width, s.width), h = Mathf.Min(a.height, s.height);
			const float soft = 4f;   // transition width along the diagonal, pixels
			Color32[] pa = a.GetPixels32(), ps = s.GetPixels32(), pc = new Color32[w * h];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					// flip so "above" reads upward; offset centres the band on the diagonal
					int fy = h - 1 - y;
					// For a 32x32 icon the band runs from x+fy = 27 (all admin) to 35 (all
					// scriptie). The top-right pixel, at x=31 and fy=0, gets t = 0.5.
					float t = Mathf.Clamp01((x + fy - (w - 1) + soft) / (2f * soft));
					// Each source is indexed by its own width, because the sizes may differ and w
					// and h are only the overlap.
					pc[y * w + x] = Color32.Lerp(pa[y * a.width + x], ps[y * s.width + x], t);
				}
			Object.Destroy(a); Object.Destroy(s);
			// DontUnloadUnusedAsset keeps the cached texture alive through an unused-asset unload.
			var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
			tex.name = "admin_or_scriptie_logo";
			tex.SetPixels32(pc); tex.Apply(false, false);
			adminOrScriptie = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
			adminOrScriptie.name = "admin_or_scriptie_logo";
			adminOrScriptie.hideFlags = HideFlags.DontUnloadUnusedAsset;
			return adminOrScriptie;
		}

		private static Texture2D Read(Sprite sprite)
		{
			// a sub-sprite's texture is the whole sheet, so crop it out rather than
			// blitting a package's worth of other pictures along with it
			Texture2D tex = sprite.texture; Rect r = sprite.textureRect;
			// The sheet is blitted to a render texture so ReadPixels can read it from the active
			// target. The previous target is restored afterwards.
			RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
			RenderTexture prev = RenderTexture.active;
			Graphics.Blit(tex, rt); RenderTexture.active = rt;
			var read = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
			read.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0); read.Apply();
			RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
			return read;
		}

		private static Sprite payload;
		public static Sprite Payload()
		{
			if (payload != null) return payload;

			// 28x28 coin
			var grid = new char[28, 28];
			for (int y = 0; y < 28; y++)
				for (int x = 0; x < 28; x++)
				{
					char c = 'a';
					if (y == 2 || y == 25) c = (x >= 3 && x <= 24) ? 'b' : 'a';
					else if (y == 3 || y == 24) c = (x == 2 || x == 25) ? 'b' : (x >= 3 && x <= 24) ? 'c' : 'a';
					else if (y >= 4 && y <= 23) c = (x == 2 || x == 25) ? 'b' : (x == 3 || x == 24) ? 'c' : (x >= 4 && x <= 23) ? 'd' : 'a';
					grid[y, x] = c;
				}
			// The panel overwrites the face on rows 11-23 inside the rim.
			for (int y = 11; y <= 23; y++)
				for (int x = 4; x <= 23; x++) grid[y, x] = 'e';

			// The arrow fills rows 5-9, above the panel. "PAY" covers columns 9-19 on rows 12-16
			// and "LOAD" columns 7-21 on rows 18-22, all inside the panel.
			Stamp(grid, Arrow, 12, 5);
			Word(grid, "PAY", 9, 12);
			Word(grid, "LOAD", 7, 18);

			var tex = new Texture2D(28, 28, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
			tex.name = "payload_logo"; var pix = new Color32[28 * 28];
			for (int y = 0; y < 28; y++) // compose top-down for readability, then flip to texture order
				for (int x = 0; x < 28; x++) pix[(27 - y) * 28 + x] = Palette[grid[y, x]];
			tex.SetPixels32(pix); tex.Apply(false, false);
			payload = Sprite.Create(tex, new Rect(0, 0, 28, 28), new Vector2(0.5f, 0.5f), 100f);
			payload.name = "payload_logo";
			payload.hideFlags = HideFlags.DontUnloadUnusedAsset;
			return payload;
		}

		private static void Word(char[,] grid, string word, int x, int y)
		{
			// A 3-wide glyph plus a 1-pixel gap. Only letters present in Font may be used.
			foreach (char c in word) { Stamp(grid, Font[c], x, y); x += 4; }
		}

		private static void Stamp(char[,] grid, string[] glyph, int x, int y)
		{
			for (int r = 0; r < glyph.Length; r++)
				for (int c = 0; c < glyph[r].Length; c++)
					if (glyph[r][c] == 'f') grid[y + r, x + c] = 'f';
		}
	}
}
