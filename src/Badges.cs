using System.Collections.Generic;
using UnityEngine;

// League badges, server ids 8+. Small PNGs under Resources/Badges, loaded on
// demand and cached. Shows on the board above a player's name.
public static class Badges
{
    static readonly Dictionary<int, Texture2D> tex = new();
    static readonly Dictionary<int, Sprite> spr = new();
    static readonly string[] Names = { "", "Verified", "Content creator 200K", "Content creator 50K",
                                       "Community BOD", "Content creator 500K", "Content creator 1M", "League badge" };

    /// <summary>
    /// True for 7 and above, so the generic "League badge" id 7 counts as League too.
    /// </summary>
    public static bool IsLeague(int id) => id >= 7;

    /// <summary>
    /// 1 to 7 come from the fixed table. Above 7, the server/sheet title wins, then "League badge
    /// #id". Zero or negative gives "".
    /// </summary>
    public static string Name(int id) => id >= 1 && id <= 7 ? Names[id]
        : id > 7 && BadgeNames.League.TryGetValue(id, out var s) ? s : id > 7 ? $"League badge #{id}" : "";

    // 'Title | Sub' on the sheet - Sub is the inscription, shown under the gold chip
    public static string Sub(int id)
    {
        string full = id > 7 && BadgeNames.League.TryGetValue(id, out var s) ? s : null;
        // "VFA | Owner" gives "Owner". An unknown id or a title without " | " gives "".
        var i = full?.IndexOf(" | ") ?? -1;
        return i < 0 ? "" : full.Substring(i + 3);
    }

    public static Texture2D Tex(int id)
    {
        if (id <= 0) return null;
        if (tex.TryGetValue(id, out var t)) return t;
        // A League id without its own L{id} texture shows the generic b7 one.
        t = id > 7 ? Resources.Load<Texture2D>($"Badges/L{id}") ?? Resources.Load<Texture2D>("Badges/b7")
                      : Resources.Load<Texture2D>($"Badges/b{id}");
        if (t)
        {
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
        }
        // A failed load is cached as null too, so Resources is not searched again for that id.
        return tex[id] = t;
    }

    public static Sprite Sprite(int id)
    {
        if (spr.TryGetValue(id, out var s)) return s;
        var t = Tex(id);
        s = t == null ? null : UnityEngine.Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f), 100f);
        return spr[id] = s;
    }
}
