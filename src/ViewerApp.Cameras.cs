using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using UnityEngine;
using UnityEngine.Networking;

public partial class ViewerApp : MonoBehaviour {
    /// <summary>
    /// Returns the name unchanged when the loader knows it, else the first directory under "maps"
    /// that is a case-insensitive prefix of the name or has the name as its prefix, e.g.
    /// "stadium_night" matches a directory "stadium"; null when nothing matches or the name is
    /// empty.
    /// </summary>
    static string PickScene(string s) {
        if (string.IsNullOrEmpty(s)) return null;
        if (MapLoader.Has(s)) return s;
        foreach (string b in Pak.Dirs("maps"))
            if (s.StartsWith(b, StringComparison.OrdinalIgnoreCase) || b.StartsWith(s, StringComparison.OrdinalIgnoreCase)) return b;
        return null;
    }

    void Pitch() {
        // Unity's plane primitive is 10 by 10 units, so the scale below gives a 200 by 130 pitch,
        // lit by one directional light with no fog or skybox.
        var g = GameObject.CreatePrimitive(PrimitiveType.Plane);
        g.transform.SetParent(world);
        g.transform.localScale = new Vector3(20, 1, 13);
        var m = new Material(Shader.Find("Standard"));
        m.color = new Color(0.2f, 0.45f, 0.18f);
        g.GetComponent<Renderer>().sharedMaterial = m;
        RenderSettings.fog = false; RenderSettings.skybox = null; cam.backgroundColor = new Color(0.45f, 0.6f, 0.8f);
        var sun = new GameObject("Sun").AddComponent<Light>(); sun.transform.SetParent(world);
        sun.type = LightType.Directional; sun.transform.rotation = Quaternion.Euler(50, -30, 0);
    }

    void MakeSpots() {
        // Without goals or four flags the centre stays at the origin and the half length at 50.
        var c = Vector3.zero; float half = 50f;
        // Two goals give the centre as their midpoint and half their distance, e.g. goals at x -50
        // and 50 give the origin and 50.
        if (map != null && map.goals.Count >= 2) { c = (map.goals[0] + map.goals[1]) / 2f; half = Vector3.Distance(map.goals[0], map.goals[1]) / 2f; }
        else if (map != null && map.flags.Count >= 4) {
            foreach (var f in map.flags) c += f;
            c /= map.flags.Count;
        }
        // Spots are placed on the ground plane, so the flag or goal height never lifts the centre.
        c.y = 0;
        // The raised spot sits 14 up and back along world -z by three quarters of the half length,
        // e.g. (0, 14, -37.5) for half 50, whatever the goal axis.
        spots.Add(("Centre (raised)", c + new Vector3(0, 14, -half * 0.75f), c));
        if (map != null && map.flags.Count >= 4) {
            /* order by angle around the pitch centre and take four corners */
            var fs = new List<Vector3>(map.flags);
            // The sort is by angle, so with more than four flags only the four with the smallest
            // angles get spots.
            fs.Sort((x, y) => Mathf.Atan2(x.z - c.z, x.x - c.x).CompareTo(Mathf.Atan2(y.z - c.z, y.x - c.x)));
            for (int j = 0; j < fs.Count && j < 4; j++) {
                var f = fs[j];
                // Outward direction from the centre, flattened, so each spot stands beyond its
                // flag: 3 out and 2.2 up, or 12 out and 22 up for the high view.
                var d = f - c; d.y = 0; d = d.normalized;
                spots.Add(($"Corner flag {j + 1}", f + d * 3f + Vector3.up * 2.2f, c));
                spots.Add(($"High corner {j + 1}", f + d * 12f + Vector3.up * 22f, c));
            }
        }
        if (map != null) foreach (var g in map.goals) {
            // A goal lying exactly at the centre gives a zero direction, so its spot sits straight
            // above the goal.
            var d = g - c; d.y = 0;
            spots.Add(("Behind goal", g + d.normalized * 6 + Vector3.up * 3.5f, c));
        }
    }

    void Update() {
        // When the pulse check fails, the loaded replay is dropped and the home screen shows the
        // pulse message instead.
        if (pulseOff && !PulseExempt && rep != null) {
            Clear(); ball = null; home = true; status = PulseText; loadingWhat = null;
        }
        if (!PulseExempt) CtlEnforce();
        if (rep == null || ball == null) {
            if (cam && rep == null) {
                /* slow drift over the backdrop while nothing is loaded */
                float a = Time.time;
                cam.fieldOfView = 58;
                // Small swings of 0.6 sideways and 0.15 vertically around the backdrop flag, with
                // periods near a minute so the motion stays slow.
                cam.transform.position = backdropFlag + new Vector3(Mathf.Sin(a * 0.11f) * 0.6f, Mathf.Sin(a * 0.17f) * 0.15f, Mathf.Cos(a * 0.09f) * 0.6f);
                Vector3 tg = backdropCentre + new Vector3(Mathf.Sin(a * 0.05f) * 12f, 3f, 0);
                cam.transform.rotation = Quaternion.LookRotation(tg - cam.transform.position);
            }
            return;
        }
        Keys();
        // The locked cursor is released as soon as the camera leaves free look or the home screen
        // is up.
        bool unlock = freeLock && (mode != Cam.Free || home);
        if (unlock) FreeLock(false);
        // Replay time runs at the chosen speed, e.g. 2x at 60 fps adds about 0.033 per frame;
        // reaching the end clamps there and pauses.
        if (playing) { t += Time.deltaTime * speed; if (t >= rep.end) { t = rep.end; playing = false; } }
        HighlightsTick();
        foreach (var x in rigs) { x.Pose(t); x.UpdateItems(); }
        // The goal nets read the same replay time, so they stay in step with the rigs posed above.
        GoalNet.SimTime = t;
        if (map != null && map.exact && map.probes != null)
            foreach (var x in rigs) if (x.Visible) {
                // The probe is sampled 0.8 below the head, roughly at the body, so each visible
                // rig is lit by the map's baked light there.
                MapLoader.ProbeAt(map, x.HeadPos + Vector3.down * 0.8f, probeSh);
                x.ApplyProbe(probeSh);
            }
        /* the ball item may arrive after the ball exists: build it under the ball
           once it is there, else keep the default sphere */
        if (ballItemPending) {
            string k = BallKey(rep.ballName);
            var built = Items.Build(k, k, ball);
            // Once the item builds, the default sphere is hidden and the pending flag cleared, so
            // this runs until success or a reported failure.
            if (built != null) { defaultBall.SetActive(false); ballItemPending = false; Studio.Skin(built, Studio.Ball, "ball"); }
            else if (Items.HasFailed(k)) ballItemPending = false;  /* nothing arrived: keep the sphere */
        }
        // With no ball track, or no sample at this time, the ball is hidden, which also stops its
        // sounds.
        if (rep.ball.Count > 0 && rep.ball.Sample(t, out var bp, out var br)) {
            ball.gameObject.SetActive(true); ball.SetPositionAndRotation(bp, br);
        } else ball.gameObject.SetActive(false);
        BallSoundTick();
    }

    /* Contact sound on the ball: a kick, or a bounce when it hits the ground,
       decided by the sampled velocity. */
    static AudioClip KickClip() {
        // Loaded once on first use; Random.Range with integers excludes the upper bound, so any of
        // the three clips can be chosen.
        if (_kickClips == null) _kickClips = new[] {
            Resources.Load<AudioClip>("Sounds/kick1"),
            Resources.Load<AudioClip>("Sounds/kick2"),
            Resources.Load<AudioClip>("Sounds/kick3")};
        return _kickClips[UnityEngine.Random.Range(0, _kickClips.Length)];
    }
    static AudioClip BounceClip() {
        if (_bounceClips == null) _bounceClips = new[] {
            Resources.Load<AudioClip>("Sounds/bounce1"),
            Resources.Load<AudioClip>("Sounds/bounce2")};
        return _bounceClips[UnityEngine.Random.Range(0, _bounceClips.Length)];
    }
    void BallSoundTick() {
        // Resetting the previous time means the next active frame only records a position, so a
        // resume or seek cannot read as a huge jump.
        if (!BallSounds || !playing || !ball.gameObject.activeSelf) { ballPrevT = -1; return; }
        if (ballAudio == null) {
            // The source is added lazily on the ball, fully 3D, so volume falls off between 3 and
            // 80 units.
            ballAudio = ball.gameObject.AddComponent<AudioSource>();
            ballAudio.spatialBlend = 1; ballAudio.minDistance = 3; ballAudio.maxDistance = 80;
        }
        var p = ball.position;
        ballSoundCd -= Time.deltaTime;
        if (ballPrevT >= 0 && ballSoundCd <= 0f) {
            // Velocity uses replay time, not frame time; steps of 0.2 or more (seeks, high speed)
            // and near-zero steps are ignored.
            float dt = (float)(t - ballPrevT);
            if (dt > 0.001f && dt < 0.2f) {
                var v = (p - ballPrev) / dt;
                float spd = v.magnitude, dv = (v - ballPrevVel).magnitude;
                /* bounce: impact off the floor; kick: abrupt velocity change. Throttled. */
                if (spd > 8f && p.y < 0.5f && Mathf.Abs(v.y) > 3f && ballPrev.y < 0.4f) {
                    // Volume grows with speed, e.g. 15 gives 0.5; 30 and above is full volume, and
                    // the short cooldown stops one impact sounding twice.
                    ballAudio.PlayOneShot(BounceClip(), Mathf.Clamp01(spd / 30f));
                    ballSoundCd = 0.12f;
                } else if (dv > 15f) {
                    // Volume follows the velocity change, e.g. a change of 25 gives 0.5.
                    ballAudio.PlayOneShot(KickClip(), Mathf.Clamp01(dv / 50f));
                    ballSoundCd = 0.15f;
                }
                // The previous velocity is only refreshed on frames that pass both the cooldown
                // and the time-step checks.
                ballPrevVel = v;
            }
        }
        ballPrev = p; ballPrevT = t;
    }

    void Keys() {
        // Nothing here runs while a text field has focus, on the home screen or with settings
        // open.
        if (GUIUtility.keyboardControl != 0 || home || showSettings) return; /* settings is keyboard-driven: keys must not leak through */
        if (Input.GetKeyDown(KeyCode.Space)) playing = !playing;
        // Arrow seeks move 5 seconds and are held inside the replay's start and end.
        if (Input.GetKeyDown(KeyCode.LeftArrow)) t = Math.Max(rep.start, t - 5);
        if (Input.GetKeyDown(KeyCode.RightArrow)) t = Math.Min(rep.end, t + 5);
        if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.R)) SetCam(Cam.Broadcast);
        if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.G)) {
            if (mode == Cam.Free) FreeLock(!freeLock); else EnterFree();
        }
        if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.B)) SetCam(Cam.Ball);
        // With no player chosen, the players list opens and the wanted mode is remembered to apply
        // once one is picked.
        if (Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.V)) { if (target >= 0) SetCam(Cam.POV); else { FreeLock(false); showPlayers = true; pendingCam = Cam.POV; } }
        if (Input.GetKeyDown(KeyCode.Alpha5) || Input.GetKeyDown(KeyCode.F)) { if (target >= 0) SetCam(Cam.Follow); else { FreeLock(false); showPlayers = true; pendingCam = Cam.Follow; } }
        if (mode == Cam.Free && (Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.RightControl))) FreeLock(!freeLock);
        // Tab cycles the chosen player through the rigs, wrapping at the end, and switches to
        // follow unless already first-person.
        if (Input.GetKeyDown(KeyCode.Tab) && rigs.Count > 0) { target = (target + 1) % rigs.Count; if (mode != Cam.POV) SetCam(Cam.Follow); }
        if (Input.GetKeyDown(KeyCode.Alpha6) || Input.GetKeyDown(KeyCode.X)) { SetCam(Cam.Spot); showSpots = true; }
        if (Input.GetKeyDown(KeyCode.C)) {
            // The time of the toggle is kept, and the players, speed and spot panels all close.
            CleanView = !CleanView; cleanAt = Time.unscaledTime;
            showPlayers = showSpeed = showSpots = false;
        }
        if (Input.GetKeyDown(KeyCode.H)) showHelp = !showHelp;
        if (Input.GetKeyDown(KeyCode.P)) showPlayers = !showPlayers;
        // Speed doubles or halves between 0.125 and 8, e.g. 1, 2, 4, 8 going up.
        if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus)) speed = Mathf.Min(speed * 2, 8);
        if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)) speed = Mathf.Max(speed / 2, 0.125f);
    }

    /* ---------------- cameras -------------------- */

    void EnterFree() {
        mode = Cam.Free;
        // Starts free look from the current view so it does not jump; Euler pitch of 350 becomes
        // -10, matching the ±89 clamp used later.
        var e = cam.transform.eulerAngles; yaw = e.y; pitch = e.x > 180 ? e.x - 360 : e.x;
        FreeLock(true);
    }
    void FreeLock(bool on) {
        // The lock can only be on in free mode; the cursor is then locked and hidden.
        freeLock = on && mode == Cam.Free;
        Cursor.lockState = freeLock ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !freeLock;
    }
    /// <summary>
    /// Leaving free mode releases the cursor, the speed panel closes, and the spots panel stays
    /// open only for the spot camera.
    /// </summary>
    void SetCam(Cam c) { mode = c; if (c != Cam.Free) FreeLock(false); showSpeed = false; if (c != Cam.Spot) showSpots = false; }
    void OnApplicationFocus(bool has) { if (!has && freeLock) FreeLock(false); }  /* alt-tab must not strand the cursor */

    void LateUpdate() {
        // Runs before any early return, so the map video advances even while a pose or nothing is
        // shown.
        MapLoader.VideoTick();
        if (posed) {
            // A posed camera overrides every mode and the replay checks.
            cam.transform.SetPositionAndRotation(posePos, poseRot);
            cam.fieldOfView = poseFov;
            return;
        }
        if (rep == null || ball == null) return;
        var ct = cam.transform;
        float dt = UDt;
        // Only the chosen rig is switched to first-person, and only in that mode.
        for (int i = 0; i < rigs.Count; i++) rigs[i].SetPov(mode == Cam.POV && i == target);
        if (mode != Cam.POV) povFor = -1;   /* next first-person take snaps levelled */
        if (filmOn) { ct.SetPositionAndRotation(filmPos, filmRot); cam.fieldOfView = filmFov; return; }
        if (goalCam && ball.gameObject.activeSelf) {
            // Goal camera: placed beyond the ball on the field side of the goal, looking back
            // toward the goal mouth.
            var gGoal = goalCamGoal;
            var gb = ball.position; gb.y = 0f;
            var mouth = gGoal; mouth.y = 0f;
            var up = goalCamCentre - mouth; up.y = 0f;
            // The axis points from the goal mouth toward the pitch centre; if the two nearly
            // coincide, world forward is used.
            up = up.sqrMagnitude > 1f ? up.normalized : Vector3.forward;
            // Depth is how far the ball is out from the goal mouth along that axis, never
            // negative.
            float depth = Mathf.Max(0f, Vector3.Dot(gb - mouth, up));
            /* never closer than 15 */
            float dist = Mathf.Clamp(depth * 0.5f + 13f, 15f, 26f);
            // Distance behind the ball grows with depth, e.g. depth 0 gives 15, depth 20 gives 23,
            // depth 40 is capped at 26; height is 0.42 of it, held between 6.5 and 10.
            float rise = Mathf.Clamp(dist * 0.42f, 6.5f, 10f);
            /* the camera is nudged sideways with the ball across the goal line */
            var side = Vector3.Cross(Vector3.up, up)
                     * Mathf.Clamp(Vector3.Dot(gb - mouth, Vector3.Cross(Vector3.up, up)) * 0.5f, -12f, 12f);
            // Half the ball's sideways offset, limited to 12, shifts the camera across.
            Vector3 pos = mouth + up * Mathf.Max(dist + depth, 6f) + side + Vector3.up * rise;
            // The first goal-camera frame snaps into place and clears the smoothing velocity so it
            // does not fly in.
            if (goalCamFirst) { ct.position = pos; goalCamFirst = false; camVel = Vector3.zero; }
            ct.position = Vector3.SmoothDamp(ct.position, pos, ref camVel, 0.6f, 120, dt);
            // Aim is midway between the ball and a point 1.4 above the goal; 1 - exp(-k·dt) keeps
            // the easing the same at any frame rate.
            var gLook = Quaternion.LookRotation(Vector3.Lerp(ball.position, gGoal + Vector3.up * 1.4f, 0.5f) - ct.position);
            ct.rotation = Quaternion.Slerp(ct.rotation, gLook, 1f - Mathf.Exp(-5f * dt));
            cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, 52f, 1f - Mathf.Exp(-2f * dt));   /* close, not snapped */
            return;
        }
        // With the ball hidden, cameras aim at a point 10 ahead of the current view.
        var target3 = ball.gameObject.activeSelf ? ball.position : ct.position + ct.forward * 10;
        var rig = this.target >= 0 && this.target < rigs.Count ? rigs[this.target] : null;
        switch (mode) {
            case Cam.Broadcast: {
                /* side view: fixed beside the pitch, slow pan to follow the ball */
                Vector3 c = Vector3.zero; float half = 50;
                // Same centre and half length as the spots: goal midpoint when two goals exist,
                // else origin and 50.
                if (map != null && map.goals.Count >= 2) { c = (map.goals[0] + map.goals[1]) / 2f; half = Vector3.Distance(map.goals[0], map.goals[1]) / 2f; }
                Vector3 gl = map != null && map.goals.Count >= 2 ? (map.goals[1] - map.goals[0]).normalized : Vector3.right;
                gl.y = 0; gl.Normalize();
                Vector3 side = Vector3.Cross(Vector3.up, gl);
                float along = Vector3.Dot(target3 - c, gl);
                // The camera stays 32 to one side and 9 up, sliding along the goal axis by 0.55 of
                // the ball's offset, e.g. ball 40 along gives 22, never past the half length.
                Vector3 want = c + gl * Mathf.Clamp(along * 0.55f, -half, half) - side * 32f + Vector3.up * 9f;
                ct.position = Vector3.SmoothDamp(ct.position, want, ref camVel, 0.6f, 200, dt);
                var look3 = Quaternion.LookRotation(target3 + Vector3.up * 0.5f - ct.position);
                ct.rotation = Quaternion.Slerp(ct.rotation, look3, 1f - Mathf.Exp(-4f * dt));
                /* widen with the distance to the ball */
                float need = Vector3.Distance(ct.position, target3);
                // Field of view eases toward 19 + 0.4 × distance held between 24 and 40, e.g. 30
                // away gives 31.
                bcFov = Mathf.Lerp(bcFov, Mathf.Clamp(19f + need * 0.4f, 24f, 40f), 1f - Mathf.Exp(-2f * dt));
                cam.fieldOfView = bcFov;
                break;
            }
            case Cam.Ball: {
                // Keeps the camera's current bearing from the ball, 9 out and 4 up; when it is
                // within 1 unit horizontally it falls back to world back.
                var off = ct.position - target3; off.y = 0;
                if (off.sqrMagnitude < 1) off = Vector3.back;
                Vector3 want = target3 + off.normalized * 9 + Vector3.up * 4;
                ct.position = Vector3.SmoothDamp(ct.position, want, ref camVel, 0.35f, 300, dt);
                ct.rotation = Quaternion.Slerp(ct.rotation, Quaternion.LookRotation(target3 - ct.position), 1f - Mathf.Exp(-6f * dt));
                cam.fieldOfView = 55;
                break;
            }
            case Cam.POV: {
                /* the camera rides the head track of the chosen player */
                if (rig != null && rig.p.head.Sample(t, out var hp, out var hr)) {
                    // Only yaw and pitch are taken from the head, pitch limited to ±70, so head
                    // roll never tilts the view.
                    var fwd = hr * Vector3.forward;
                    float headYaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
                    float headPitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg, -70, 70);
                    var headLook = Quaternion.Euler(headPitch, headYaw, 0);
                    /* a cut to another player snaps to the head at once */
                    bool cut = povFor != target; povFor = target;
                    // A change of player snaps the view; otherwise it eases quickly toward the
                    // head.
                    ct.rotation = cut ? headLook
                        : Quaternion.Slerp(ct.rotation, headLook, 1f - Mathf.Exp(-10f * dt));
                    // Placed just ahead of and above the head along its yaw, 0.06 and 0.02.
                    ct.position = hp + Quaternion.Euler(0, headYaw, 0) * new Vector3(0, 0.02f, 0.06f);
                    cam.fieldOfView = 80;
                }
                break;
            }
            case Cam.Follow: {
                if (rig != null && rig.Visible) {
                    Vector3 pl = rig.HeadPos;
                    // A new player resets the heading to the head's yaw and clears the stored
                    // motion.
                    if (followFor != target) { followFor = target; followYaw = rig.head.eulerAngles.y; followPrev = pl; followYawVel = 0; }
                    /* heading from travel when there is travel, else from the head */
                    var dpl = pl - followPrev; dpl.y = 0; followPrev = pl;
                    // Travel above 1.2 per second sets the heading, e.g. 0.05 in 1/60 s is 3;
                    // slower, the heading drifts toward where the head faces.
                    float spd = dt > 0 ? dpl.magnitude / dt : 0;
                    float want = spd > 1.2f ? Mathf.Atan2(dpl.x, dpl.z) * Mathf.Rad2Deg : followYaw;
                    if (spd <= 1.2f) want = Mathf.LerpAngle(followYaw, rig.head.eulerAngles.y, dt * 0.6f);
                    followYaw = Mathf.SmoothDampAngle(followYaw, want, ref followYawVel, 0.7f, 360, dt);
                    var fq = Quaternion.Euler(0, followYaw, 0);
                    Vector3 fp = pl + fq * new Vector3(0, 0.9f, -5.2f);
                    /* keep the camera above the floor */
                    fp.y = Mathf.Max(fp.y, 1.2f);
                    // 5.2 behind and 0.9 above the head along the smoothed heading, never below
                    // 1.2.
                    ct.position = Vector3.SmoothDamp(ct.position, fp, ref camVel, 0.22f, 400, dt);
                    Vector3 fLook = pl + Vector3.down * 0.55f + fq * Vector3.forward * 1.5f;
                    ct.rotation = Quaternion.Slerp(ct.rotation, Quaternion.LookRotation(fLook - ct.position), 1f - Mathf.Exp(-7f * dt));
                    cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, 52, dt * 3);
                }
                break;
            }
            case Cam.Spot: {
                /* named spots are fixed and look at their own point, not the ball */
                if (spot >= spots.Count) break;
                var s = spots[spot];
                Vector3 look = s.target;
                ct.position = Vector3.SmoothDamp(ct.position, s.pos, ref camVel, 0.3f, 1000, dt);
                ct.rotation = Quaternion.Slerp(ct.rotation, Quaternion.LookRotation(look - ct.position), 1f - Mathf.Exp(-6f * dt));
                cam.fieldOfView = 55;
                break;
            }
            case Cam.Free: {
                // Mouse look applies when the cursor is locked or the right button is held; pitch
                // stays within ±89.
                if (freeLock || Input.GetMouseButton(1)) { yaw += Input.GetAxis("Mouse X") * LookSens; pitch = Mathf.Clamp(pitch - Input.GetAxis("Mouse Y") * LookSens * (InvertY ? -1 : 1), -89, 89); }
                ct.rotation = Quaternion.Euler(pitch, yaw, 0);
                if (GUIUtility.keyboardControl == 0) {
                    Vector3 mv = new Vector3((Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0), (Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0), (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0));
                    // WASD moves in view space, E and Q up and down, Shift about 3.33 times
                    // faster, all scaled by frame time.
                    ct.position += ct.rotation * mv * (Input.GetKey(KeyCode.LeftShift) ? MoveSpeed * 3.33f : MoveSpeed) * dt;
                }
                /* wheel zoom, clamped so it cannot invert */
                cam.fieldOfView = Mathf.Clamp(cam.fieldOfView - Input.mouseScrollDelta.y * 3, 20, 90);
                // Each wheel notch changes the field of view by 3, held between 20 and 90.
                break;
            }
        }
    }

    string Clock() {
        // Without a match clock, elapsed replay time is shown.
        if (rep.clock.Count == 0) return Fmt(t - rep.start);
        /* the highest ticker entry not after now, counted down by the time since it was seen */
        float shown = rep.clock[0].val; double seen = rep.clock[0].t;
        // Entries are read in order and the loop stops at the first later one; e.g. 300 seen at
        // 100 with now at 130 shows 270, "4:30". Before the first entry its value is shown
        // unchanged.
        foreach (var e in rep.clock) { if (e.t > t) break; shown = e.val; seen = e.t; }
        return Fmt(Math.Max(0, shown - Math.Max(0, t - seen)));
    }
    /// <summary>
    /// Whole minutes and seconds, truncated, negatives shown as zero, e.g. 75.9 gives "1:15".
    /// </summary>
    static string Fmt(double s) { if (s < 0) s = 0; int m = (int)(s / 60); return $"{m}:{((int)(s - m * 60)):00}"; }

    static string RecentFile => Path.Combine(Application.persistentDataPath, "recent.txt");
    /* built-in font, the text field style and the saved lists */
    void InitUI() {
        // Runs once: the font being set marks the setup as done, and both weights share one
        // built-in font.
        if (fReg != null) return;
        fReg = fBold = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        sNone = new GUIStyle(GUIStyle.none);
        sField = new GUIStyle(GUI.skin.textField) { font = fReg, fontSize = 22, padding = new RectOffset(18, 18, 0, 0), alignment = TextAnchor.MiddleLeft, border = new RectOffset(12, 12, 12, 12) };
        sField.normal.background = sField.hover.background = RoundTex(10, new Color(1, 1, 1, 0.06f), new Color(1, 1, 1, 0.14f), 1);
        sField.focused.background = RoundTex(10, new Color(1, 1, 1, 0.09f), Accent, 2);
        sField.normal.textColor = sField.hover.textColor = sField.focused.textColor = Text;
        GUI.skin.settings.cursorColor = Accent;
        GUI.skin.settings.selectionColor = new Color(Accent.r, Accent.g, Accent.b, 0.35f);
        LoadRecent();
        LoadFavs();
        LoadLibrary();
    }

    /* one rounded-box texture does both jobs: a filled panel and, with a border
       width, a 9-slice ring. */
    static Texture2D RoundTex(int r, Color fill, Color border = default, int bw = 0) {
        // For radius 10 the texture is 24 pixels; the inner square has a half size of rad - r, and
        // distance is measured beyond it.
        int n = r * 2 + 4; var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
        var px = new Color[n * n];
        float c = n / 2f - 0.5f, rad = n / 2f - 1f;
        for (int y = 0; y < n; y++) for (int x = 0; x < n; x++) {
            float ox = Mathf.Max(Mathf.Abs(x - c) - (rad - r), 0), oy = Mathf.Max(Mathf.Abs(y - c) - (rad - r), 0);
            float d = Mathf.Sqrt(ox * ox + oy * oy) - r;      /* signed dist from the rounded-box edge */
            // Coverage falls from 1 to 0 across the half pixel on each side of the edge, e.g. d =
            // -0.5 is solid and d = 0.5 is empty.
            float a = Mathf.Clamp01(0.5f - d);               /* antialiased coverage */
            Color col = bw > 0 && d > -bw ? border : fill;   /* ring band, else the fill */
            // One pixel inside the ring band blends fill into border to soften the inner edge.
            if (bw > 0 && d > -bw - 1 && d <= -bw) col = Color.Lerp(fill, border, Mathf.Clamp01(d + bw + 1));
            col.a *= a; px[y * n + x] = col;
        }
        tex.SetPixels(px); tex.Apply(); return tex;
    }
    GUIStyle Mask(int radius, int bw, bool ring) {
        string key = $"m{radius}|{bw}|{ring}";
        if (!boxes.TryGetValue(key, out var st))
            boxes[key] = st = new GUIStyle { normal = { background = ring ? RoundTex(radius, new Color(1, 1, 1, 0), Color.white, bw) : RoundTex(radius, Color.white) }, border = new RectOffset(radius + 2, radius + 2, radius + 2, radius + 2) };
        return st;
    }
    /* Rounded panel, drawn on repaint only: the fill, then an optional ring,
       both tinted by the current GUI colour. */
    void Panel(Rect r, Color c, int radius = 14, Color border = default, int bw = 0) {
        if (Event.current.type != EventType.Repaint) return;
        // Radius is held to half the smaller side minus 2, at least 2, e.g. a 30 by 20 panel asked
        // for 14 gets 8.
        radius = Mathf.Max(2, Mathf.Min(radius, (int)(Mathf.Min(r.width, r.height) / 2f) - 2));
        var prev = GUI.color;
        // Colours multiply the current GUI colour, which is restored after; near-transparent fills
        // and rings are skipped.
        if (c.a > 0.002f) { GUI.color = new Color(prev.r * c.r, prev.g * c.g, prev.b * c.b, prev.a * c.a); Mask(radius, 0, false).Draw(r, false, false, false, false); }
        if (bw > 0 && border.a > 0.002f) { GUI.color = new Color(prev.r * border.r, prev.g * border.g, prev.b * border.b, prev.a * border.a); Mask(radius, bw, true).Draw(r, false, false, false, false); }
        GUI.color = prev;
    }
    GUIStyle TextStyle(int size, Color col, bool bold = false, TextAnchor a = TextAnchor.MiddleLeft, bool wrap = false) {
        // The colour is part of the key, so every distinct colour gets its own cached style.
        string key = $"{size}|{col}|{bold}|{a}|{wrap}";
        if (!texts.TryGetValue(key, out var s))
            texts[key] = s = new GUIStyle {
                font = fReg, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                fontSize = size, alignment = a, wordWrap = wrap, richText = false,
                /* rich text is off: labels can show user-supplied paths */
                normal = { textColor = col }, clipping = TextClipping.Clip };
        return s;
    }
}
