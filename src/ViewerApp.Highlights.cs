using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ViewerApp : MonoBehaviour
{
    /// <summary>
    /// Every filterable moment in the match, sorted by when to start showing it.
    /// Built once per replay and filtered on demand, so flipping filter tabs while
    /// the reel is running is instant.
    /// </summary>
    void FindHighlights()
    {
        hlAll.Clear();
        hlFor = rep;
        if (rep == null) return;

        var T = rep.touches;
        var byId = new Dictionary<string, ReplayPlayer>();
        foreach (var p in rep.players) if (!string.IsNullOrEmpty(p.id)) byId[p.id] = p;

        string PlayerName(string id)
        {
            ReplayPlayer p;
            return id != null && byId.TryGetValue(id, out p) && !string.IsNullOrEmpty(p.name) ? p.name : id;
        }
        int TeamOf(string id, double at)
        {
            ReplayPlayer p;
            return id != null && byId.TryGetValue(id, out p) ? p.TeamAt(at) : -1;
        }

        // Goals to shoot at; if the map did not load goal props, assume the
        // default pitch ends.
        var goalsAt = new List<Vector3>();
        if (map != null && map.goals.Count >= 2) goalsAt.AddRange(map.goals);
        else { goalsAt.Add(new Vector3(100, 0, 0)); goalsAt.Add(new Vector3(-100, 0, 0)); }
        const float maxShotDist = 40f;

        // Collapse the ball's tiny stop-start touches back into one continuous run per
        // player, so starts are found once per run and not once per nudge.
        var runs = new List<(string pid, int first, int last)>();
        for (int i = 0; i < T.Count; i++)
        {
            // Another player's touch always starts a new run, and so does the same player's touch
            // 6 s or more after the run's last touch. For example, touches at 10, 13 and 18 s form
            // one run from 10 to 18 s, and a touch at 25 s starts another.
            if (runs.Count > 0 && runs[runs.Count - 1].pid == T[i].pid
                               && T[i].t - T[runs[runs.Count - 1].last].t < 6)
                runs[runs.Count - 1] = (runs[runs.Count - 1].pid, runs[runs.Count - 1].first, i);
            else runs.Add((T[i].pid, i, i));
        }

        (string id, double t)? AssistFor(int run, int team)
        {
            // Run 0 has no earlier run, so it can never have an assist.
            if (run < 1 || run >= runs.Count) return null;
            var prev = runs[run - 1];
            Replay.Touch last = T[prev.last];
            // The earlier run must belong to a teammate, and its last touch must come no more than
            // 4 s before this run's first touch.
            if (prev.pid == runs[run].pid || TeamOf(prev.pid, last.t) != team) return null;
            if (T[runs[run].first].t - last.t > 4) return null;
            return (prev.pid, last.t);
        }

        // The last touch of a fast run aimed at a goal is a shot; what happens next
        // decides whether it was a goal, a save, a block or a miss.
        var shots = new List<(int run, double t, string id, int team, string kind, string sav,
                              double resT, Vector3 at, float dist)>();
        for (int ri = 0; ri < runs.Count; ri++)
        {
            Replay.Touch r0 = T[runs[ri].last];
            // Only the last touch of a run is tested as a shot, and it must be at speed 9 or more.
            if (r0.speed < 9f) continue;
            int sTeam = TeamOf(r0.pid, r0.t);
            if (sTeam < 0) continue;

            Vector3 shootAt = default(Vector3); bool aimed = false;
            // Any goal the ball is moving towards counts; the last one found wins.
            foreach (var gp in goalsAt)
                if ((gp.x - r0.b.x) * r0.v.x > 0 && Mathf.Abs(r0.v.x) > 0.5f) { shootAt = gp; aimed = true; }
            if (!aimed) continue;
            var dto = new Vector2(shootAt.x - r0.b.x, shootAt.z - r0.b.z);
            float dist = dto.magnitude;
            if (dist > maxShotDist) continue;
            // This is where the ball's straight path crosses the goal's x. For example, a ball at
            // x 80, z 0 with v (20, 5) aimed at the goal at x 100 crosses at z = 0 + 5·20/20 = 5,
            // which is inside the 8 m window of a goal at z 0.
            float lineZ = r0.b.z + r0.v.z * (shootAt.x - r0.b.x) / r0.v.x;
            if (Mathf.Abs(lineZ - shootAt.z) > 8f) continue;

            var nxt = ri + 1 < runs.Count ? T[runs[ri + 1].first] : null;
            int nTeam = nxt != null ? TeamOf(nxt.pid, nxt.t) : -1;
            bool headedOff = nxt != null && Mathf.Abs(nxt.b.x - shootAt.x) < 8f && Mathf.Abs(nxt.b.z - shootAt.z) < 12f;
            // Another teammate touching it soon after is a pass rather than a shot,
            // unless that touch is already at the goal.
            bool notPassed = nxt == null || nTeam != sTeam || nxt.pid == r0.pid || nxt.t - r0.t >= 3.0 || headedOff;
            if (!notPassed) continue;
            // A shot less than 1.2 s after the previous shot is dropped, so rebounds do not
            // give back-to-back clips.
            if (shots.Count > 0 && r0.t - shots[shots.Count - 1].t < 1.2f) continue;

            string kind = "miss"; string sav = null;
            double resT = r0.t + 3;
            foreach (var g in rep.goalEvents)
                if (g.t > r0.t && g.t - r0.t < 4.5 && (nxt == null || nxt.t > g.t - 0.3 || nTeam == sTeam || headedOff))
                { kind = "goal"; resT = g.t; }

            // An opponent touching it soon after: the keeper's hands or a touch at the
            // goal is a save, anything else a block.
            if (kind != "goal" && nxt != null && nTeam >= 0 && nTeam != sTeam && nxt.t - r0.t < 3)
            {
                // Only this branch records who saved it. A miss that is turned into "saved"
                // further down has no saver, so it gets no Save moment.
                if (nxt.part == 3 || nxt.part == 4 || headedOff) { kind = "saved"; sav = nxt.pid; resT = nxt.t; }
                else { kind = "blocked"; resT = nxt.t; }
            }
            if (kind == "miss")
            {
                // Follow the recorded ball until it reaches the goal's line; getting
                // there on target means it was kept out.
                for (double tt = r0.t; tt < r0.t + 4; tt += 0.05)
                {
                    if (rep.ball.Sample(tt, out Vector3 bp, out _)
                        && (bp.x - shootAt.x) * Mathf.Sign(r0.v.x) >= 0)
                    {
                        // On target means within 4 of the goal's centre in z and no higher than
                        // 2.6.
                        if (Mathf.Abs(bp.z - shootAt.z) <= 4 && bp.y <= 2.6f) kind = "saved";
                        resT = tt; break;
                    }
                }
            }
            shots.Add((ri, r0.t, r0.pid, sTeam, kind, sav, resT, shootAt, dist));
        }

        foreach (var g in rep.goalEvents)
        {
            // This takes the latest goal-kind shot resolved within 0.6 s of this goal event.
            int si = shots.FindLastIndex(s => s.kind == "goal" && Math.Abs(s.resT - g.t) < 0.6);
            string who = null; int gTeam = g.team1Scored ? 0 : 1;
            double shotT = g.t - 1.5;
            (string id, double t)? assist = null;
            if (si >= 0)
            {
                who = shots[si].id; shotT = shots[si].t;
                assist = AssistFor(shots[si].run, shots[si].team);
            }
            else
            { var e = T.FindLast(delegate (Replay.Touch x) { return x.t < g.t && g.t - x.t < 15; }); if (e != null) { who = e.pid; shotT = e.t; } }

            // The clip runs from 4.5 s before the shot to 3 s after the goal, clamped to the
            // replay. For example, a shot at 60 and a goal at 61.2 give 55.5 to 64.2.
            var goal = new HMoment { kind = HKind.Goal, t = g.t, shotT = shotT, t0 = Math.Max(rep.start, shotT - 4.5), t1 = Math.Min(rep.end, g.t + 3), who = who != null ? PlayerName(who) : "Goal", pid = who, team = gTeam, big = true };
            if (who != null && TeamOf(who, shotT) >= 0 && TeamOf(who, shotT) != gTeam)
                goal.sub = "Own goal";

            if (assist != null)
            {
                // An assist replaces the "Own goal" label set just above.
                goal.sub = "Assist " + PlayerName(assist.Value.id);
                hlAll.Add(new HMoment { kind = HKind.Pass, t = assist.Value.t, shotT = shotT, t0 = Math.Max(rep.start, assist.Value.t - 2.5), t1 = Math.Min(rep.end, g.t + 2.5), who = PlayerName(assist.Value.id), pid = assist.Value.id, sub = "Assist for " + goal.who, team = gTeam, big = true });
            }
            hlAll.Add(goal);
        }

        foreach (var s in shots)
        {
            if (s.kind == "goal") continue;
            // Shots from under 18 m and all saves count as big, and the default filter keeps only
            // big misses.
            bool big = s.dist < 18 || s.kind == "saved";
            string tag = s.kind == "saved" ? "Saved" : s.kind == "blocked" ? "Blocked" : "Missed";
            hlAll.Add(new HMoment { kind = HKind.Miss, t = s.t, shotT = s.t, t0 = Math.Max(rep.start, s.t - 3.5), t1 = Math.Min(rep.end, Math.Max(s.resT, s.t) + 2.5), who = PlayerName(s.id), pid = s.id, sub = string.Format("{0} · {1} m", tag, Mathf.RoundToInt(s.dist)), team = s.team, big = big });

            if (s.kind == "saved" && s.sav != null)
                hlAll.Add(new HMoment { kind = HKind.Save, t = s.resT, shotT = s.t, t0 = Math.Max(rep.start, s.t - 3), t1 = Math.Min(rep.end, s.resT + 2.5), who = PlayerName(s.sav), pid = s.sav, sub = "Save from " + PlayerName(s.id), team = TeamOf(s.sav, s.resT), big = true });

            var pass = AssistFor(s.run, s.team);
            if (pass != null)
                hlAll.Add(new HMoment { kind = HKind.Pass, t = pass.Value.t, shotT = s.t, t0 = Math.Max(rep.start, pass.Value.t - 2.5), t1 = Math.Min(rep.end, s.t + 2.5), who = PlayerName(pass.Value.id), pid = pass.Value.id, sub = "Chance for " + PlayerName(s.id) + " · " + tag.ToLower(), team = s.team, big = big });
        }

        FindDribbles(T, runs, byId, PlayerName, TeamOf);

        hlAll.Sort(delegate (HMoment a, HMoment b){ return a.t0.CompareTo(b.t0); });
        Debug.Log(string.Format("[highlights] {0} touches -> {1} goals, {2} other shots, {3} saves, {4} key passes, {5} dribbles",
            T.Count,
            hlAll.FindAll(m =>{ return m.kind == HKind.Goal; }).Count,
            hlAll.FindAll(m =>{ return m.kind == HKind.Miss; }).Count,
            hlAll.FindAll(m =>{ return m.kind == HKind.Save; }).Count,
            hlAll.FindAll(m =>{ return m.kind == HKind.Pass; }).Count,
            hlAll.FindAll(m =>{ return m.kind == HKind.Drib; }).Count));
    }

    void FindDribbles(List<Replay.Touch> T, List<(string pid, int first, int last)> runs,
                      Dictionary<string, ReplayPlayer> byId, Func<string, string> Name,
                      Func<string, double, int> TeamOf)
    {
        float Flat(Vector3 a, Vector3 b) { return new Vector2(a.x - b.x, a.z - b.z).magnitude; }
        bool Pos(string id, double t, out Vector3 at)
        {
            at = default(Vector3);
            ReplayPlayer p;
            return id != null && byId.TryGetValue(id, out p) && p.SampleAt(t, out at);
        }

        var dribs = new List<(double st, double en, string pid, string beat, int n, float run, int team)>();
        foreach (var run in runs)
        {
            // Single-touch runs have no length. Runs under 4 m of ball travel are skipped as well.
            if (run.last - run.first < 1) continue;
            float len = 0;
            for (int k = run.first + 1; k <= run.last; k++) len += Flat(T[k].b, T[k - 1].b);
            if (len < 4f) continue;
            int pTeam = TeamOf(run.pid, T[run.first].t);
            // Only teams 0 and 1 qualify, so 1 - pTeam is always the opponent.
            if (pTeam != 0 && pTeam != 1) continue;

            string first = null; double firstT = 0;
            var beaten = new HashSet<string>();
            for (int k = run.first; k <= run.last; k++)
            {
                double t = T[k].t;
                if (!Pos(run.pid, t, out Vector3 myS)) continue;
                foreach (var op in rep.players)
                {
                    if (op.id == run.pid || op.TeamAt(t) != 1 - pTeam) continue;
                    if (op.SpectAt(t) || !Pos(op.id, t, out Vector3 theirs)) continue;
                    // Every opponent within 2.2 m counts as beaten. The first one met is the one
                    // the run must get clear of.
                    if (Flat(myS, theirs) >= 2.2f) continue;
                    if (first == null) { first = op.id; firstT = t; }
                    beaten.Add(op.id);
                }
            }
            if (first == null) continue;
            Vector2 dir = new Vector2(T[run.last].b.x - T[run.first].b.x, T[run.last].b.z - T[run.first].b.z);
            if (dir.sqrMagnitude > 0.01f) dir.Normalize();
            bool through = false;
            for (int k = run.first; k <= run.last && !through; k++)
            {
                // From 0.4 s after first contact, the dribbler must be at least 2.5 m from that
                // opponent and no more than 1 m behind them along the run's direction.
                if (T[k].t < firstT + 0.4) continue;
                if (!Pos(run.pid, T[k].t, out Vector3 mq) || !Pos(first, T[k].t, out Vector3 tq)) continue;
                through = Flat(mq, tq) >= 2.5f && (mq.x - tq.x) * dir.x + (mq.z - tq.z) * dir.y > -1;
            }
            if (!through) continue;
            dribs.Add((firstT, T[run.last].t, run.pid, first, beaten.Count, len, pTeam));
        }

        // Most opponents beaten and longest run first, so the cap keeps the ones worth
        // watching; of dribbles starting within 8 s of each other only the best is kept.
        dribs.Sort(delegate ((double st, double en, string pid, string beat, int n, float run, int team) a,
            (double st, double en, string pid, string beat, int n, float run, int team) b) {
            // The score is 20 per opponent beaten plus the run length capped at 14, so one more
            // opponent always outranks any length. For example, 2 beaten over 6 m scores 46, while
            // 1 beaten over 30 m scores 34.
            return (b.n * 20 + Mathf.Min(14, b.run)).CompareTo(a.n * 20 + Mathf.Min(14, a.run));
        });
        var kept = new List<(double st, double en, string pid, string beat, int n, float run, int team)>();
        foreach (var c in dribs)
        {
            if (kept.Count >= DribCap) break;
            // Only kept dribbles are compared, so a candidate dropped for being too close never
            // blocks a later one.
            if (!kept.Exists(delegate ((double st, double en, string pid, string beat, int n, float run, int team) k) {
                return Math.Abs(k.st - c.st) < 8;
            })) kept.Add(c);
        }
        foreach (var d in kept)
            hlAll.Add(new HMoment { kind = HKind.Drib, t = d.st, shotT = d.st, t0 = Math.Max(rep.start, d.st - 2.5), t1 = Math.Min(rep.end, Math.Max(d.en, d.st + 1.5) + 2), who = Name(d.pid), pid = d.pid, team = d.team, big = d.n > 1, sub = string.Format("Past {0}{1} · {2} m run", Name(d.beat), d.n > 1 ? string.Format(" +{0}", d.n - 1) : "", Mathf.RoundToInt(d.run)) });
    }

    /// <summary>Moments for the current filter, in time order, with touching ones merged.</summary>
    List<HMoment> HlReel(int filter)
    {
        Predicate<HMoment> keep;
        switch (filter)
        {
            case 1: keep = delegate (HMoment m) { return m.kind == HKind.Goal; }; break;
            case 2: keep = delegate (HMoment m) { return m.kind == HKind.Miss; }; break;
            case 3: keep = delegate (HMoment m) { return m.kind == HKind.Save; }; break;
            case 4: keep = delegate (HMoment m) { return m.kind == HKind.Pass; }; break;
            case 5: keep = delegate (HMoment m) { return m.kind == HKind.Goal || m.kind == HKind.Pass; }; break;
            case 6: keep = delegate (HMoment m) { return m.kind == HKind.Drib; }; break;
            // Filter 0 and any unlisted value show goals, saves and big misses only.
            default: keep = delegate (HMoment m) { return m.kind == HKind.Goal || m.kind == HKind.Save || (m.kind == HKind.Miss && m.big); }; break;
        }
        var raw = hlAll.FindAll(keep);
        raw.Sort(delegate (HMoment a, HMoment b){ return a.t0.CompareTo(b.t0); });

        var L = new List<HMoment>();
        foreach (var m in raw)
        {
            // A moment starting more than 1 s before the previous clip ends is folded into it. A
            // clip ending at 50 absorbs one starting at 48.9 but not one starting at 49.2.
            if (L.Count > 0 && m.t0 < L[L.Count - 1].t1 - 1)
            {
                var h = L[L.Count - 1];
                h.t1 = Math.Max(h.t1, m.t1);
                // A goal is the best thing in a shared window, and a save beats the
                // miss that set it up.
                if (m.kind == HKind.Goal || (m.kind == HKind.Save && h.kind == HKind.Miss))
                { h.kind = m.kind; h.who = m.who; h.sub = m.sub; h.team = m.team; h.t = m.t; h.pid = m.pid; }
                L[L.Count - 1] = h;
            }
            else
                L.Add(new HMoment { kind = m.kind, t = m.t, t0 = m.t0, t1 = m.t1, who = m.who, sub = m.sub, pid = m.pid, team = m.team, big = m.big, shotT = m.shotT });
        }
        return L;
    }

    void HighlightsStart()
    {
        // Moments are rebuilt only when the replay changes. Otherwise the cached list is filtered
        // again.
        if (hlFor != rep) FindHighlights();
        hlList    = HlReel(hlFilter);
        hlOn      = true;
        hlEnding  = false;
        hlEnterAt = UTime;
        hlIdx     = -1;
        // An empty reel keeps hlNext at -1, so no clip is ever cut to.
        hlNext    = hlList.Count > 0 ? 0 : -1;
        hlTransAt = UTime + 0.55f;
        hlHold    = 1.5f;
        showPlayers = showSpeed = showSpots = false;
        // Follow/POV need a player to ride, which the first goal might not be — so
        // start on the broadcast cam rather than pointing a shaky chase at nobody.
        SetCam(hlCam == Cam.Follow || hlCam == Cam.POV ? Cam.Broadcast : hlCam);
    }

    /// <summary>
    /// The camera to use for the clip just moved to, which differs per clip for the
    /// two player-chasing modes: they can only track someone in the clip being played.
    /// </summary>
    void HlApplyCam()
    {
        if (hlCam == Cam.Follow || hlCam == Cam.POV)
        {
            HMoment m = hlIdx >= 0 && hlIdx < hlList.Count ? hlList[hlIdx] : null;
            int idx = m != null && m.pid != null ? rigs.FindIndex(delegate (PlayerRig r){ return r.p.id == m.pid; }) : -1;
            if (idx >= 0) { target = idx; SetCam(hlCam); }
            else SetCam(Cam.Broadcast);
            return;
        }
        SetCam(hlCam);
    }

    void HighlightsStop()
    {
        hlOn      = false;
        hlEnding  = false;
        hlTransAt = -10;
        hlNext    = -1;
    }


    /// <summary>Swaps which kinds are shown; restarts on the first clip of the new list.</summary>
    void HighlightsPick(int filter)
    {
        // Picking the current tab again is ignored only if it already has clips. An empty list is
        // rebuilt.
        if (filter == hlFilter && hlList.Count > 0) return;
        hlFilter  = filter;
        hlList    = HlReel(filter);
        hlNext    = hlList.Count > 0 ? 0 : -1;
        hlTransAt = UTime;
        hlHold    = 0.4f;
    }

    /// <summary>Jumps to the given reel index, unless a cut is still under way.</summary>
    void HighlightsJump(int i)
    {
        // Jumps are ignored until HlShutter has passed since the last cut began.
        if (hlList.Count == 0 || hlTransAt > UTime - HlShutter) return;
        hlNext    = Mathf.Clamp(i, 0, hlList.Count - 1);
        hlTransAt = UTime;
        hlHold    = 0.4f;
    }

    void HighlightsTick()
    {
        if (!hlOn || rep == null) return;
        float e = UTime - hlTransAt;

        // Switch to the pending clip once the hold before the cut has passed.
        if (hlNext >= 0 && e >= 0.3f + hlHold)
        {
            hlIdx  = hlNext; hlNext = -1;
            t      = hlList[hlIdx].t0;
            playing = true;
            hlTagAt = hlTransAt + HlShutter - 0.1f;
            HlApplyCam();
        }
        // The end card stays up for HlShutter + 0.6 s after the last clip, then the reel stops.
        if (hlEnding && e >= HlShutter + 0.6f) { HighlightsStop(); return; }

        // Rolling off the end of a clip into the next one, or into the end card after
        // the last.
        if (!hlEnding && hlIdx >= 0 && hlNext < 0 && e > HlShutter
            && hlIdx < hlList.Count && t >= hlList[hlIdx].t1)
        {
            if (hlIdx + 1 < hlList.Count)
            { hlNext = hlIdx + 1; hlTransAt = UTime; hlHold = 0.4f; }
            else
            { hlEnding = true; hlTransAt = UTime; hlHold = 1.2f; playing = false; }
        }
    }

    static float EaseOut(float x)
    {
        x = Mathf.Clamp01(x);
        // Cubic ease-out: for example, 0.5 maps to 0.875.
        return 1f - Mathf.Pow(1f - x, 3f);
    }

    static string KindName(HKind k)
    {
        switch (k)
        {
            case HKind.Goal: return "GOAL";
            case HKind.Miss: return "CHANCE";
            case HKind.Save: return "SAVE";
            case HKind.Drib: return "DRIBBLE";
            default:         return "KEY PASS";
        }
    }

    void FillRect(Rect r, Color c)
    {
        // Drawing happens only in the Repaint pass, so layout and input events draw nothing.
        if (Event.current.type != EventType.Repaint) return;
        Color o = GUI.color; GUI.color = c;
        GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = o;
    }
}
