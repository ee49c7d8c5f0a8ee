/*
 * Runs three coroutines that call remote services with UnityWebRequest and publish their results
 * through shared ViewerApp fields. FetchStats downloads match stats for a replay code and works
 * out whether the stats' sides map to the replay's teams directly or swapped. CheckUpdate reads
 * version info and moves checkState through its values. PulseCheck polls a state endpoint forever.
 * It applies a reply only if the reply matches the open replay, is recent enough and passes
 * StateSigOk; it then caches the result to files.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;


public partial class ViewerApp : MonoBehaviour
{
    /// <summary>
    /// stats is cleared first, so readers see nothing from the previous replay while statsState is
    /// "loading". The state ends as "none", "error" or "ok".
    /// </summary>
    private IEnumerator FetchStats(string replayCode)
    {
        stats = null;
        statsState = "loading";
        string url = "https://matchstats.example/api/stats/by-code?c=" + Uri.EscapeDataString(replayCode);
        using var www = UnityWebRequest.Get(url);
        if (!string.IsNullOrEmpty(Items.ModKey)) www.SetRequestHeader("x-mod-key", Items.ModKey);
        www.timeout = 20;
        yield return www.SendWebRequest();
        // This is checked before result because a 404 is not a success. Checking it first reports
        // "no stats" instead of an error.
        if (www.responseCode == 404) { statsState = "none"; yield break; }
        if (www.result != UnityWebRequest.Result.Success) { statsState = "error"; Debug.Log("[stats] " + www.error + " " + www.responseCode); yield break; }
        MatchStats m = null;
        // A parse exception is only logged; m stays null and the next line turns that into
        // "error".
        try { m = MatchStats.Parse(www.downloadHandler.text); } catch (Exception e) { Debug.Log("[stats] parse: " + e.Message); }
        if (m == null) { statsState = "error"; yield break; }
        // Auto-detect side->team from each player's team mid-replay.
        var votes = new int[2, 2];
        // votes[side, team] counts players whose stats side meets their team at the replay's
        // midpoint. With no rep, all counts stay zero and no swap happens.
        if (rep != null) foreach (var r in rigs)
        {
            var pl = m.Find(r.p.id); if (pl == null) continue;
            int tm = r.p.TeamAt((rep.start + rep.end) / 2d);
            if (tm >= 0 && tm <= 1 && pl.side >= 0 && pl.side <= 1) votes[pl.side, tm]++;
        }
        // For example, three crossed votes against one direct vote gives 3 > 1, so the sides are
        // swapped. A tie keeps them as they are.
        bool swap = votes[0, 1] + votes[1, 0] > votes[0, 0] + votes[1, 1];
        m.sideToTeam = swap ? new[] { 1, 0 } : new[] { 0, 1 };
        // If the code is not in codeList, IndexOf gives -1 and thisRep becomes 0.
        m.thisRep = m.codeList.IndexOf(replayCode) + 1;     // replay N of M
        stats = m; statsState = "ok";
        Debug.Log($"[stats] {m.gameCode}: {m.players.Count} players, {m.shots.Count} shots, sides {(swap ? "swapped" : "as is")}");
    }

    IEnumerator CheckUpdate()
    {
        // checkState is 1 while running, 3 on failure and 2 when current. It is 0, with showUpdate
        // set, when an update exists.
        checkState = 1; checkAt = Time.unscaledTime;
        using (var www = UnityWebRequest.Get(VersionUrl))
        {
            www.timeout = 10;
            yield return www.SendWebRequest();
            // If the reply came after 0.2 s, this waits 0.4 s more, so state 1 lasts at least 0.6
            // s.
            float left = 0.6f - (Time.unscaledTime - checkAt);
            if (left > 0f) yield return new WaitForSecondsRealtime(left);
            checkAt = Time.unscaledTime;
            if (www.result != UnityWebRequest.Result.Success || !ReadVersionInfo(www.downloadHandler.text))
          { checkState = 3; yield break; }
            if (UpdateAvailable) {
                checkState = 0; showUpdate = true;
            }
            else checkState = 2;
        }
    }

    public IEnumerator PulseCheck()
    {
        // PulseLoad runs once before polling; when PulseExempt is set, nothing runs.
        if (PulseExempt) yield break;
        PulseLoad();
        while (true)
        {
            using var www = UnityWebRequest.Get(PulseUrl());
            www.timeout = 8;
            yield return www.SendWebRequest();
            // A failed request, or any exception while reading the reply, is ignored, and the loop
            // still waits and polls again.
            if (www.result == UnityWebRequest.Result.Success)
                try
                {
                var d = Json.Obj(Json.Parse(www.downloadHandler.text));
                // A missing or non-bool "on" counts as on.
                bool on = Json.Get(d, "on") is bool b ? b : true;
                string msg = Json.Str(Json.Get(d, "msg"), "") ?? "";
                double t = Json.Num(Json.Get(d, "t"), 0);
                string tStr = t.ToString("0", CultureInfo.InvariantCulture);
                string sig = Json.Str(Json.Get(d, "sig"), null) ?? "";
                string cfg3  = Json.Str(Json.Get(d, "cfg3"),  null) ?? "";
                string replyCode = Json.Str(Json.Get(d, "c"), "") ?? "";
                double t3 = Json.Num(Json.Get(d, "t"), 0);
                double prevTd;
                // If the stored value cannot be parsed, prevTd stays 0.
                double.TryParse(PlayerPrefs.GetString("pulse_t", "0"),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out prevTd);
                double    prevT = prevTd;
                // With a stored pulse_t of 1000000, a t of 940000 is rejected and 940001 is
                // accepted.
                if (replyCode == pulseCode && t3 > prevT - 60000)
                {
                   string tStr3 = t.ToString("0", CultureInfo.InvariantCulture);
                   bool on3 = on;
                   string sig3 = Json.Str(Json.Get(d, "sig3"), null) ?? "";
                   // Fields are joined with '|' behind the tag 3, so changing any field changes
                   // the string that StateSigOk checks.
                   string signed3 = $"3|{(on3 ? 1 : 0)}|{msg}|{tStr3}|{replyCode}|{cfg3}";
                   bool v3ok = StateSigOk(signed3, sig3);
                   if (v3ok)
                   {
                   // Storing t raises the floor for later replies.
                   PlayerPrefs.SetString("pulse_t", tStr3);
                   pulseOff = !on3; pulseMsg = msg;
                   Debug.Log("[pulse] state " + (on3 ? "on": "off"));
                   try {                              // keep state for offline starts
                       Directory.CreateDirectory(Application.persistentDataPath);
                       // The cached text starts with the off flag, "1|" when off and "0|" when on,
                       // followed by msg.
                       File.WriteAllBytes(PulseFile, Pak.SealCache(Encoding.UTF8.GetBytes((on3 ? "0|" : "1|") + msg)));
                   } catch {}
                   CtlRead(cfg3);
                   try {                              // keep for offline starts
                       File.WriteAllBytes(CtlFile, Pak.SealCache(Encoding.UTF8.GetBytes(cfg3)));
                   } catch {}
                   }
                }
                }
                catch {}
            float waited = 0f;
            // Waits up to FilmFps seconds in 0.5 s steps. It polls again early once OpenCode()
            // differs from pulseCode, i.e. the open replay changed.
            while (waited < FilmFps)
            {
                if (OpenCode() != pulseCode) break;     // another replay opened or closed
                yield return new WaitForSecondsRealtime(0.5f);
                waited += 0.5f;
            }
        }
    }
}
