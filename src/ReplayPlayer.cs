using System.Collections.Generic;

// One recorded player: identity, outfit and body tracks.
public class ReplayPlayer
{
    public string id, color, name, number, nick;
    public int badge;
    public Track rig, head;
    public Track[] legs = new Track[0], feet = new Track[0];      // per attachment
    public Dictionary<string, string> clothes = new Dictionary<string, string>();
    public Track calib;
    public List<(int team, double t)> team = new List<(int, double)>();
    public List<(bool s, double t)> spect = new List<(bool, double)>();
    public List<(bool l, double t)> gloves = new List<(bool, double)>();

    public bool SpectAt(double t)
    {
        bool s = false;
        // The scan stops at the first later entry, so these lists must be in time order. Join
        // keeps that by appending each later part after the earlier ones.
        foreach (var e in spect) { if (e.t > t) break; s = e.s; }
        return s;
    }

    // The player's position at t, from the head track; false without a sample.
    public bool SampleAt(double t, out UnityEngine.Vector3 pos)
    {
        pos = default;
        return head != null && head.Sample(t, out pos, out _);
    }

    // -1 when no team was recorded for the player up to this moment
    public int TeamAt(double t)
    {
        int team = -1;
        foreach (var e in this.team) { if (e.t > t) break; team = e.team; }
        return team;
    }
}
