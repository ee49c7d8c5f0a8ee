using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Goal net mechanics: a Verlet point/spring model driven by the ball, drawn through a welded render mesh.
public class GoalNet : MonoBehaviour {
    public static Transform Ball;
    public static float BallRadius = .125f;
    // Shared simulation clock set once per frame; negative until the first frame.
    public static double SimTime = -1;

    class NetData {
        // mesh and simulation arrays loaded from the packed json
        public Vector3[] verts;
        public Vector3[] points;
        public Vector2[] uv;
        public int[] tris, weld, pins, sa, sb;
        public int[][] groups;
        public Vector3 size;
        // simulation parameters
        public Dictionary<string, object> sim;
        public float Param(string k,float d=0) { object o; return sim.TryGetValue(k,out o)?(float)Json.Num(o,d):d; }
    }
    static NetData data;
    NetData D;

    Mesh mesh; Vector3[] rest,x,xp,draw; bool[] pin; float[] srest;
    float dt;
    double simT=-1,lastNow=-1,lastEv=-9,lastActive=-9;
    Vector3 lastBall, lastCrater; bool hadBall, touching=false, hasCrater=false;
    class Ev { public double t; public float[] w; public Vector3 dr; public float depth; public Vector3[] start; public float kick; }
    readonly List<Ev> evs = new List<Ev>();
    // Pocket logging is enabled by the -shot command-line flag.
    static readonly bool LogPockets = Array.IndexOf(Environment.GetCommandLineArgs(), "-shot") >= 0;

    static NetData Data() {
        // Parsed once and shared by every net. A missing file yields null, and Build then creates
        // nothing.
        if (data != null) return data;
        if (!Pak.Has("body/goalnet.json")) return null;
        var j = Json.Obj(Json.Parse(Pak.Text("body/goalnet.json")));
        float[] Floats(string o){ var a=Json.Arr(Json.Get(j,o)); var f=new float[a.Count]; for(int i=0;i<f.Length;i++) f[i]=(float)Json.Num(a[i]); return f; }
        Vector3[] V3(float[] a){ var v=new Vector3[a.Length/3]; for(int i=0;i<v.Length;i++) v[i]=new Vector3(a[3*i],a[3*i+1],a[3*i+2]); return v; }
        int[] Ints(object o){ var a=Json.Arr(o); int[] r=new int[a.Count]; for(int i=0;i<r.Length;i++) r[i]=(int)Json.Num(a[i]); return r; }
        var fuv=Floats("uv"); var uv=new Vector2[fuv.Length/2];
        for(int i=0;i<uv.Length;i++) uv[i]=new Vector2(fuv[2*i],fuv[2*i+1]);
        var s=Ints(Json.Get(j,"springs")); var sa=new int[s.Length/2]; var sb=new int[sa.Length];
        for(int i=0;i<sa.Length;i++){ sa[i]=s[2*i]; sb[i]=s[2*i+1]; }
        var g=Json.Arr(Json.Get(j,"groups")); var groups=new int[g.Count][];
        for(int i=0;i<groups.Length;i++) groups[i]=Ints(g[i]);
        var sz=Floats("size");
        data=new NetData{ verts=V3(Floats("verts")), points=V3(Floats("points")), uv=uv,
            tris=Ints(Json.Get(j,"tris")), weld=Ints(Json.Get(j,"weld")), pins=Ints(Json.Get(j,"pins")),
            sa=sa, sb=sb, groups=groups, size=new Vector3(sz[0],sz[1],sz[2]),
            sim=Json.Obj(Json.Get(j,"sim")) };
        return data;
    }

    // Builds a net under parent at pos, facing outDir (flattened to the ground plane).
    // width, height and depth scale the authored mesh to the goal's dimensions.
    // tex is optional; without it the net uses the material colour only.
    public static void Build(Transform parent, Vector3 pos, Vector3 outDir, float width, float height, float depth, Texture2D tex) {
        outDir.y=0;
        // A near-vertical outDir has no ground direction, so no net is built.
        if (outDir.sqrMagnitude<1e-4f) return;
        outDir.Normalize();
        var D=Data(); if (D==null) return;
        var go=new GameObject("Goal net"); go.transform.SetParent(parent,false);
        // The mesh's +Z front is aligned with outDir.
        go.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(outDir,Vector3.up));
        var n=go.AddComponent<GoalNet>();
        n.Make(D,new Vector3(width/D.size.x,height/D.size.y,depth/D.size.z));
        go.AddComponent<MeshFilter>().sharedMesh=n.mesh;
        var m=new Material(Shader.Find("VRFS/Net")); m.name="goal net";
        if(tex!=null){ tex.wrapMode=TextureWrapMode.Repeat; tex.anisoLevel=8; m.SetTexture("_MainTex",tex); }
        m.SetColor("_Color",new Color(.92f,.93f,.95f,1)); m.SetFloat("_Cutoff",.3f);
        go.AddComponent<MeshRenderer>().sharedMaterial=m;
    }

    // Scales the authored points and render vertices by k and sets up the dynamic mesh.
    void Make(NetData d,Vector3 k) {
        D=d;
        dt=d.Param("dt",.005f);
        rest=new Vector3[d.points.Length];
        for(int i=0;i<rest.Length;i++) rest[i]=Vector3.Scale(d.points[i],k);
        // Equal x and xp start every point with zero velocity.
        x=(Vector3[])rest.Clone(); xp=(Vector3[])rest.Clone(); draw=new Vector3[d.verts.Length];
        pin=new bool[rest.Length]; foreach(int i in d.pins) pin[i]=true;
        // A shortened rest length emulates held net sag without a vertex weight paint.
        float ta=d.Param("tension",.0f), sl=d.Param("slack",1f);
        srest=new float[d.sa.Length];
        // With tension .1 and slack 1, a 1 m spring rests at .9 m.
        for(int i=0;i<srest.Length;i++) srest[i]=Vector3.Distance(rest[d.sa[i]],rest[d.sb[i]])*(1-ta)*sl;
        var verts=new Vector3[d.verts.Length];
        for(int i=0;i<verts.Length;i++) verts[i]=Vector3.Scale(d.verts[i],k);
        mesh=new Mesh(){name="net",indexFormat=IndexFormat.UInt32};
        mesh.SetVertices(verts); mesh.SetUVs(0,d.uv); mesh.SetTriangles(d.tris,0);
        mesh.RecalculateNormals();
        mesh.MarkDynamic();
        // Static, expanded bounds so frustum culling doesn't drop the moving net
        var bo=new Bounds(Vector3.zero,Vector3.zero);
        // Expand(4) grows the size by 4, which is 2 units on each side.
        foreach(var v in verts) bo.Encapsulate(v); bo.Expand(4);
        mesh.bounds=bo;
    }

    void ResetNet(){
        for(int i=0;i<x.Length;i++){ x[i]=rest[i]; xp[i]=rest[i]; }
        evs.Clear(); touching=hasCrater=false; lastEv=lastActive=-9;
    }

    void Update() {
        if (mesh==null) return;
        // Step against the shared SimTime so every net uses the same clock.
        double now=SimTime;
        bool bon = Ball!=null && Ball.gameObject.activeInHierarchy;
        Vector3 b = bon ? transform.InverseTransformPoint(Ball.position) : Vector3.zero;
        // Resets to the rest shape and draws without stepping on the first frame, when the clock
        // moves back more than 1e-4 s, or when it jumps more than 1 s. lastBall then starts from
        // the current position.
        if (simT<0 || now<lastNow-1e-4 || now-lastNow>1) { ResetNet(); simT=now; lastNow=now; lastBall=b; hadBall=bon; Draw(0); return; }
        int n=0;
        float elapsed=(float)(now-lastNow);
        // Fixed steps of dt are capped at 240 per frame. With the default dt of .005 that is 1.2 s
        // of catch-up.
        while(simT+dt<=now && n<240){
            simT+=dt; n++;
            // u is how far this step sits within the frame, used to interpolate the ball. If no
            // time elapsed, u is 1.
            float u=elapsed>1e-6f?Mathf.Clamp01((float)((simT-lastNow)/elapsed)):1;
            // The ball must be present on both frames so that lastBall is a real position and the
            // velocity is meaningful.
            bool onNow=bon && hadBall;
            Vector3 bp=onNow?Vector3.Lerp(lastBall,b,u):Vector3.zero;
            Vector3 bv=onNow && elapsed>1e-6f?(b-lastBall)/elapsed:Vector3.zero;
            if(onNow && Near(bp)) lastActive=simT;
            // The net keeps simulating for 6 s after the ball was last near, or while any pocket
            // is live. Otherwise it is held exactly at rest.
            if(simT-lastActive<6 || evs.Count>0) Step(simT,onNow,bp,bv);
            else for(int i=0;i<x.Length;i++){ x[i]=rest[i]; xp[i]=rest[i]; }
        }
        // Catch-up guard for very large pauses: reset instead of replaying seconds.
        if(n>=240) simT=now;
        lastNow=now;
        lastBall=b; hadBall=bon;
        Draw(Mathf.Clamp01((float)((now-simT)/dt)));
        if(LogPockets && evs.Count>0){
            float mx=0; for(int i=0;i<x.Length;i++) mx=Mathf.Max(mx,(x[i]-rest[i]).magnitude);
            Debug.Log($"[net] t={simT:F3} max bulge {mx:F2} m");
        }
    }

    // Whether the ball (in the net's local space) is close enough to keep simulating.
    bool Near(Vector3 b) { return b.z>-2 && b.z<D.size.z*1.6f+1 && Mathf.Abs(b.x)<D.size.x*.75f+1 && b.y<D.size.y+1.5f; }

    void Step(double t,bool on,Vector3 c,Vector3 vel){
        float ballR=D.Param("ballR",.11f), d2=dt*dt;
        if(on){
            // Impact pocket: centred on the net point nearest the ball, sized and
            // deepened by ball speed, with a smooth falloff over the pocket radius.
            float best=float.MaxValue; int near=-1;
            for(int i=0;i<x.Length;i++){ var r=x[i]-c; float q=r.sqrMagnitude; if(q<best){best=q;near=i;} }
            bool hit=Mathf.Sqrt(best)<ballR+D.Param("hitd",.12f);
            float sp=vel.magnitude;
            // While the ball stays in contact, a further pocket opens only once it has moved
            // craterSpacing from the last one and the cooldown has passed.
            bool crater=hit && touching && hasCrater && Vector3.Distance(c,lastCrater)>D.Param("craterSpacing",.35f) && t-lastEv>D.Param("cooldown",.005f);
            // A fresh contact needs 0.1 s since the previous pocket.
            if(hit && sp>D.Param("minSpeed",.1f) && ((!touching && t-lastEv>.1) || crater)){
                // Speed is mapped to 0..1 between speedLow and speedHigh. The Max guards against
                // equal bounds. With the defaults, sp=20 gives st=.5, scale=1.8 and
                // R=5*.11*1.8=.99.
                float st=Mathf.Clamp01((sp-D.Param("speedLow",0f))/Mathf.Max(.001f,D.Param("speedHigh",40f)-D.Param("speedLow",0f)));
                float scale=Mathf.Lerp(D.Param("radiusMulLow",.1f),D.Param("radiusMulHigh",3.5f),Mathf.Pow(st,D.Param("curvePow",1f)));
                float R=D.Param("pocketRadiusMul",5f)*ballR*scale*D.Param("rmul",1f);
                // With the defaults, sp=20 gives depth 1.25+.012*20=1.49.
                float depth=(D.Param("pocketDepth",1.25f)+D.Param("pocketDepthPerSpeed",.012f)*sp)*D.Param("depthMul",1f)*D.Param("dmul",1f);
                Vector3 vn=vel/Mathf.Max(sp,1e-6f);
                // Near the back the push is straight +Z. Otherwise it goes sideways toward the
                // ball's side, and x=0 counts as positive.
                Vector3 inn=c.z>BackZ()-1?Vector3.forward:new Vector3(Mathf.Sign(c.x),0,0);
                // normal blends the ball's direction with that push. The default 0 uses ball
                // direction only.
                Vector3 dir=(vn*(1-D.Param("normal"))+inn*D.Param("normal")).normalized;
                Vector3 P=rest[near]; float fall=D.Param("fall",2f);
                float[] w=new float[x.Length];
                for(int i=0;i<x.Length;i++){
                    float dd=Vector3.Distance(rest[i],P)/Mathf.Max(.001f,R);
                    // Falloff is (1-d²)^fall and reaches zero at R. For example, d=.5 with fall 2
                    // gives .5625.
                    w[i]=dd>=1?0:Mathf.Pow(1-dd*dd,fall);
                }
                // start snapshots positions so depth is measured from impact. kick is scaled by dt
                // because it is applied as a position offset.
                evs.Add(new Ev{t=t,w=w,dr=dir,depth=depth,start=(Vector3[])x.Clone(),kick=D.Param("pocketKick",8f)*D.Param("kickMul",1f)*D.Param("kmul",1f)*dt});
                // One kick on impact
                lastEv=t; lastCrater=c; hasCrater=true;
                if(LogPockets) Debug.Log($"[net] pocket t={t:F3} ball={c} speed={sp:F1} radius={R:F2} depth={depth:F2} dir={dir}");
            }
            touching=hit;
        } else touching=false;
        // Verlet steps + gravity + decaying pulses on evs
        float damp=D.Param("damping",.005f), g=-D.Param("gravity",9.81f)*d2, pt=D.Param("pulseTime",.27f),
              pa=D.Param("pulseAccel",2500f)*D.Param("pulseMul",1f)*D.Param("amul",1f)*d2, delay=D.Param("delay",0f);
        // A pocket expires pulseTime+delay after it opened.
        evs.RemoveAll(e=>t-e.t>=pt+delay);
        // Apply each event's one-time kick once its delay has passed.
        foreach(var e in evs) if(e.kick!=0 && t-e.t>=delay){
            // Moving xp back along dr adds velocity along dr, because Verlet velocity is x-xp.
            for(int i=0;i<x.Length;i++) if(!pin[i] && e.w[i]>0) xp[i]-=e.dr*(e.kick*e.w[i]);
            e.kick=0; // only once
        }
        for(int i=0;i<x.Length;i++) if(!pin[i]){
            var a=new Vector3(0,g,0);
            foreach(var e in evs){
                float age=(float)(t-e.t);
                if(e.w[i]<=0 || age<delay) continue;
                // Push along the event direction until the point reaches its weighted depth.
                if(Vector3.Dot(x[i]-e.start[i],e.dr)>=e.depth*e.w[i]) continue;
                a+=e.dr*(e.w[i]*pa);
            }
            // a is already scaled by dt², so it adds directly to the position.
            Vector3 v=x[i]+(x[i]-xp[i])*(1-damp)+a; xp[i]=x[i]; x[i]=v;
        }
        // Spring constraints
        float stf=D.Param("stiffness",.9f); int it=Mathf.Max(1,(int)D.Param("iterations",1));
        for(int k=0;k<it;k++) foreach(var g0 in D.groups) foreach(var idx in g0){
            // Pinned ends have weight 0. A spring with both ends pinned is skipped, and one with a
            // single pinned end moves only the free end.
            int ia=D.sa[idx],ib=D.sb[idx]; float wa=pin[ia]?0f:1,wb=pin[ib]?0f:1,ws=wa+wb; if(ws<=0) continue;
            Vector3 dv=x[ib]-x[ia]; float dd=dv.magnitude+1e-9f;
            // Corrects stf of the length error, split between the free ends.
            var corr=dv*((dd-srest[idx])/dd*stf/ws);
            x[ia]+=corr*wa; x[ib]-=corr*wb;
        }
        // Keeps points above the local ground plane.
        for(int i=0;i<x.Length;i++) if(x[i].y<0) x[i].y=0;
        if(on){
            float rr=BallRadius;
            for(int i=0;i<x.Length;i++) if(!pin[i]){
                var rv=x[i]-c; float dl=rv.magnitude;
                // Points inside the ball sphere are pushed to its surface. A point at the exact
                // centre is left alone to avoid dividing by zero.
                if(dl<rr && dl>1e-6f) x[i]=c+rv/dl*rr;
            }
        }
    }

    // Largest local z of the rest shape (back of the net)
    float backZ=float.NaN;
    /// <summary>
    /// Starts from 0, so the result is never negative, and it is cached after the first call.
    /// </summary>
    float BackZ(){ if(float.IsNaN(backZ)){ backZ=0; foreach(var v in rest) backZ=Mathf.Max(backZ,v.z);} return backZ; }

    void Draw(float alpha){
        // Extrapolate each welded vertex by alpha steps past the last simulated state.
        int[] wd=D.weld;
        // weld maps each render vertex to a sim point. 1+alpha extrapolates, so alpha .5 gives
        // x+.5*(x-xp).
        for(int i=0;i<draw.Length;i++){ int wi=wd[i]; draw[i]=Vector3.LerpUnclamped(xp[wi],x[wi],1+alpha); }
        mesh.SetVertices(draw);
    }
}
