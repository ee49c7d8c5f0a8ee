/*
 * Fetches the server's badge list and merges it into the League table that Badges.Name and
 * Badges.Sub read, keyed by badge id. Sync downloads a JSON array over the shared Items.Http
 * client and wraps it so JsonUtility can parse it. It then writes every entry with an id above 7
 * as "title | subtitle". Synced turns true only after a full pass, so any failed call leaves the
 * flag false and the next call tries again.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

// League badges from the server's own list (api/viewer/badges = the admin /badges), so the titles
// and subtitles always match the site; falls back to the hardcoded table until the fetch succeeds.
public static class BadgeNames
{
    /// <summary>
    /// JsonUtility fills only public fields of a [Serializable] type, and the field names id, t and
    /// s must match the keys in the server's JSON.
    /// </summary>
    [Serializable] struct BadgeEntry { public int id; public string t; public string s; }
    /// <summary>
    /// The field name b must match the "b" key that Sync adds around the raw array.
    /// </summary>
    [Serializable] struct BadgeList { public BadgeEntry[] b; }

    /// <summary>
    /// Set only at the end of a successful merge. Until then, League holds just its hardcoded
    /// entries plus whatever an earlier partial pass added.
    /// </summary>
    public static bool Synced;
    public static async Task Sync()
    {
        // Once a sync has succeeded, later calls return at once and send no request.
        if (Synced) return;
        // Network, HTTP and parse exceptions are all swallowed, so Synced stays false and the
        // hardcoded table stays in use.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://showcase.example/api/viewer/badges");
            using var res = await Items.Http.SendAsync(req);
            // A non-success status returns without setting Synced, so a later call retries.
            if (!res.IsSuccessStatusCode) return;
            // JsonUtility cannot parse a top-level array, so the body is wrapped as an object. For
            // example, [{"id":12,"t":"VFA","s":"Prem Winner"}] becomes {"b":[...]}.
            var list = JsonUtility.FromJson<BadgeList>("{\"b\":" + await res.Content.ReadAsStringAsync() + "}");
            // A body that is not an array leaves b null, which counts as a failed sync.
            if (list.b == null) return;
            // Ids 1 to 7 have fixed names in Badges, so only higher ids are written. Server
            // entries add to or overwrite the table and never remove anything. The " | " separator
            // is what Badges.Sub splits on: "VFA" and "Prem Winner" give "VFA | Prem Winner", and
            // Sub then returns "Prem Winner".
            foreach (var b in list.b)
                if (b.id > 7) League[b.id] = b.t + " | " + b.s;
            Synced = true;                             // late arrivals (public badge apps) join later
        }
        catch { }
    }

    // showcase /admin/badges (app_viewer.py _ensure_custom: 10.. in order, always 117/118)
    public static readonly Dictionary<int, string> League = new()
    {
        {10,"VFA | Owner"},{11,"VFA | UCL Champion"},{12,"VFA | Prem Winner"},
        {13,"VRDL | Owner"},{14,"VRDL | POC"},
        {15,"VUCL | Owner"},{16,"VUCL | POC"},
        {17,"EVL | Owner"},{18,"EVL | POC"},
        {19,"AFR | Owner"},{20,"AFR | POC"},
        {21,"GOAT | Owner"},{22,"GOAT | GOAT"},{23,"GOAT | POC"},
        {24,"OG | Owner"},{25,"OG | POC"},
        {26,"VRFB | Owner"},{27,"VRFB | POC"},
        {28,"VIFA | Owner"},{29,"VIFA | STAFF"},{30,"VIFA | POC"},
        {31,"VBLL | Owner"},{32,"VBLL | BALLON D'OR"},{33,"VBLL | BLUE LOCK WiNNER"},{34,"VBLL | POC"},
        {35,"AJX | Owner"},{36,"AJX | Co Owner"},{37,"AJX | POC"},{38,"AJX | POC"},
        {39,"MML | Owner"},{40,"MML | POC"},
        {41,"VFO | Owner"},{42,"VFO | POC"},
        {43,"NAR | Owner"},{44,"NAR | POC"},{117,"NAR | Ranker"},{118,"NAR | Founder"},
        {45,"USL | Owner"},{46,"USL | League winners"},{47,"USL | BALLON D'OR WINNER"},{48,"USL | POC"},
        {49,"USL | CUP Winners"},
        {50,"VTO | Owner"},{51,"VTO | POC"},{52,"VTO | STAFF"},
        {53,"VSL | Owner"},{54,"VSL | POC"},{55,"VSL | Winner"},{116,"VSL | Co Owner"},
        {56,"VRML | Owner"},{57,"VRML | Co Owner"},{58,"VRML | POC"},
        {59,"VCFA | Owner"},{60,"VCFA | Exclusive"},{61,"VCFA | Co POC"},{62,"VCFA | POC"},
        {63,"CWC | Owner"},{64,"CWC | BALLON D'OR"},{65,"CWC | Winner"},{66,"CWC | POC"},
        {67,"VRCL | Owner"},{68,"VRCL | CATS"},{69,"VRCL | POC"},
        {70,"VRFC | Owner"},{71,"VRFC | POC"},
        {72,"VRFL | Owner"},{73,"VRFL | POC"},
        {74,"VRFA | Owner"},{75,"VRFA | POC"},{76,"VRFA | GOAT"},
        {77,"VHL | Owner"},{78,"VHL | POC"},{79,"VHL | GOAT"},
        {80,"VRLL | Owner"},{81,"VRLL | POC"},{82,"VRLL | BALLON D'OR"},
        {83,"SVL | Owner"},{84,"SVL | POC"},
        {85,"MajorX | Owner"},{86,"MajorX | POC"},
        {87,"KitHub | Owner"},{88,"KitHub | POC"},{89,"KitHub | Official Kit Maker"},
        {90,"KitHub | Kit Cup Winner"},{91,"KitHub | Good Kit Maker"},{92,"KitHub | V.I.P"},
        {93,"KitHub | Supporter"},{94,"KitHub | Pro Kit Maker"},
        {95,"UVSA | Owner"},{96,"UVSA | POC"},
        {97,"VDL | Owner"},{98,"VDL | POC"},
        {99,"IVSA | Owner"},{100,"IVSA | POC"},
        {101,"VPLF | Founder"},{102,"VPLF | POC"},{103,"VPLF | Founder"},
        {104,"SSL | Owner"},{105,"SSL | POC"},
        {106,"UVCL | Owner"},{107,"UVCL | POC"},
        {108,"VFL | League Owner"},{109,"VFL | POC"},
        {110,"VWC | Owner"},{111,"VWC | Co Owner"},{112,"VWC | Management"},{113,"VWC | Winner"},
        {114,"UVBL | Owner"},{115,"POC | Owner"},
        {119,"MULLETS | POC"},{120,"MULLETS | Owner"},
        {121,"SAMBA | Owner"},{122,"SAMBA | POC"},{123,"SAMBA | Badge Owner"},
        {124,"VRFSDEX | Owner"},{125,"VRFSDEX | POC"},
        {126,"EFC | Owner"},{127,"EFC | POC"},
        {128,"GORNIK | Owner"},{129,"GORNIK | POC"},{130,"GORNIK | ULTRAS GORNIK"},{131,"GORNIK | BABOYS"},
        {132,"VRAL | Owner"},{133,"VRAL | POC"},
        {134,"VZL | Owner"},{135,"VZL | POC"},
        {136,"VGL | POC"},{137,"VGL | CO POC"},
        {138,"SSFA | Owner"},{139,"SSFA | POC"},{140,"SSFA | Winner"},
        {141,"SSLxVRFC | Owner"},{142,"SSLxVRFC | POC"},{143,"SSLxVRFC | Winner"},{144,"SSLxVRFC | CO POC"},
        {145,"EVL | CO FOUNDER"},{146,"EVL | POC VUCL EVL"},{147,"EVL | CO POC"},
        {148,"USL | Premier League Owner"},{149,"USL | POC"},
        {150,"VIFA | CO POC"},{151,"VIFA | Founder"},{152,"VIFA | League Badge"},
        {153,"VRFA | GOAT"},
        {154,"MCI | POC"},{155,"MCI | Owner"},
        {156,"EFA | POC"},{157,"EFA | Owner"},{158,"EFA | Winner"},
        {159,"EGL | POC"},{160,"EGL | Owner"},{161,"EGL | Winner"},{162,"EGL | CO POC"},
        {164,"AFL | Owner"},{165,"AFL | POC"},{166,"AFL | Winner"},
    };
}
