/*
 * Builds the billiards scene's look at runtime. Install either hands the work to BlenderClubArt
 * when its prefabs load, or falls back to recolouring the simulator's named renderers and adding
 * rails, diamonds, pocket collars, floor and rug under one root, then sets up lights and
 * reflections. DressBall works the same way for each ball. All fallback materials, textures and
 * meshes are generated in code and cached in the static fields, so each is built once and shared.
 * BuildMaterials must run before anything reads the material fields, and both public methods
 * ensure it does.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Seldavan
{
public static class BilliardsArt
{
    /// <summary>
    /// One cached material per clamped ball number 0–15, filled the first time DressBall sees that
    /// number and then shared by every ball with it.
    /// </summary>
    static readonly Material[] balls = new Material[16];
    /// <summary>
    /// Shared materials from BuildMaterials; walnut being null is how DressBall tells they have not
    /// been built yet.
    /// </summary>
    static Material walnut, felt, leather, brass, ivory, maple, ebony, chalk;
    /// <summary>
    /// Single sphere mesh shared by every fallback ball, built on first use.
    /// </summary>
    static Mesh ballMesh;

    public static void Install(Camera camera)
    {
        // Both branches create a root with this name, so a second call returns here instead of
        // building the scene twice.
        if (GameObject.Find("Seldavan club art") != null) return;
        // When the imported models load they replace the procedural table, and only lighting and
        // camera setup still run here.
        if (BlenderClubArt.Install(out Transform blenderRoot))
        {
            SetupLight(blenderRoot);
            ClubLighting.Install(blenderRoot, camera);
            camera.allowHDR = true;
            camera.allowMSAA = true;
            return;
        }
        // Materials must exist before the renderer switch and DressCue below assign them.
        BuildMaterials();
        Transform root = new GameObject("Seldavan club art").transform;
        // Simulator renderers are matched by object name; a renderer with any other name keeps its
        // material.
        foreach (var r in Object.FindObjectsByType<Renderer>())
            switch (r.name)
            {
                case "Frame": case "Table pedestal": case "Leg": r.sharedMaterial = walnut; break;
                case "Cloth": case "Long cushion": case "End cushion": r.sharedMaterial = felt; break;
                case "Pocket": r.sharedMaterial = leather; break;
                case "Cue stick": DressCue(r.gameObject); break;
            }
        // side takes only -1 and 1, so each rail, pinstripe and apron line is built once per side,
        // mirrored across the table's centre.
        for (int side = -1; side <= 1; side += 2)
        {
            Box(root,"Walnut side rail",new Vector3(0,.013f,side*.661f),new Vector3(2.46f,.072f,.07f),walnut);
            Box(root,"Brass side pinstripe",new Vector3(0,.051f,side*.689f),new Vector3(2.39f,.002f,.002f),brass);
            Box(root,"Walnut end rail",new Vector3(side*1.221f,.013f,0),new Vector3(.07f,.072f,1.24f),walnut);
            Box(root,"Brass end pinstripe",new Vector3(side*1.249f,.051f,0),new Vector3(.002f,.002f,1.16f),brass);
            // k runs -3..3 skipping 0, giving six diamonds per long rail spaced .285 apart; the
            // 45° turn about y makes each square read as a diamond.
            for (int k=-3;k<=3;k++) if (k!=0) Box(root,"Ivory diamond",new Vector3(k*.285f,.052f,side*.654f),new Vector3(.014f,.002f,.014f),ivory).localRotation=Quaternion.Euler(0,45,0);
            // Three diamonds per end rail, at z = -.285, 0 and .285.
            for (int k=-1;k<=1;k++) Box(root,"Ivory diamond",new Vector3(side*1.218f,.052f,k*.285f),new Vector3(.014f,.002f,.014f),ivory).localRotation=Quaternion.Euler(0,45,0);
            Box(root,"Apron brass line",new Vector3(0,-.105f,side*.701f),new Vector3(2.49f,.004f,.002f),brass);
        }
        // A PoolSimulation is created only to read its pocket positions; each Vector2 maps x to
        // world x and y to world z.
        foreach (Vector2 p in new PoolSimulation().Pockets)
        {
            var ring = new GameObject("Leather pocket collar", typeof(MeshFilter), typeof(MeshRenderer));
            ring.transform.SetParent(root,false);
            ring.transform.position=new Vector3(p.x,.016f,p.y);
            // Each collar is a flat ring from radius .066 to .078 in 48 segments.
            ring.GetComponent<MeshFilter>().sharedMesh=Ring(.066f,.078f,48);
            ring.GetComponent<MeshRenderer>().sharedMaterial=leather;
        }
        var floor=Surface("Smoked oak floor",new Color(.055f,.043f,.031f),0,.08f);
        floor.mainTexture=Grain(256,new Color(.16f,.12f,.085f),new Color(.115f,.083f,.058f),false);
        // The grain repeats 8 times across the 30-unit floor, one tile every 3.75 units.
        floor.mainTextureScale=new Vector2(8,8);
        Box(root,"Club floor",new Vector3(0,-.751f,0),new Vector3(30,.02f,30),floor);
        var rug=Surface("Woven charcoal rug",new Color(.028f,.031f,.025f),0,.03f);
        rug.mainTexture=Weave(128);rug.mainTextureScale=new Vector2(18,12);
        Box(root,"Table rug",new Vector3(0,-.735f,0),new Vector3(4.5f,.012f,3.25f),rug);
        SetupLight(root);
        camera.backgroundColor=new Color(.022f,.028f,.026f);
        camera.allowHDR=true;
        camera.allowMSAA=true;
    }

    public static void DressBall(GameObject ball,int number)
    {
        if (BlenderClubArt.DressBall(ball,number)) return;
        // Materials may not exist yet if Install took the imported branch or has not run.
        if (walnut==null) BuildMaterials();
        if (ballMesh==null) ballMesh=Sphere(40,24);
        ball.GetComponent<MeshFilter>().sharedMesh=ballMesh;
        // Out-of-range numbers are clamped, so -3 dresses as 0 and 20 as 15.
        number=Mathf.Clamp(number,0,15);
        if (balls[number]==null)
        {
            Color[] colours={new Color(.95f,.935f,.86f),new Color(1,.72f,.025f),new Color(.025f,.13f,.62f),new Color(.65f,.025f,.024f),new Color(.28f,.045f,.47f),new Color(.95f,.26f,.02f),new Color(.025f,.32f,.16f),new Color(.36f,.025f,.03f),new Color(.012f,.014f,.017f)};
            // Numbers above 8 reuse the colour eight lower and get a stripe: 11 takes colours[3],
            // while 8 takes colours[8] and stays solid.
            Color colour=colours[number>8?number-8:number];
            var material=Surface("Polished phenolic ball "+number,Color.white,0,.91f);
            var tex=new Texture2D(128,64,TextureFormat.RGBA32,true){name="Ball "+number+" colour and stripe"};
            for (int y=0;y<tex.height;y++) for (int x=0;x<tex.width;x++)
            {
                // v is the texel centre's height from 0 to 1. For striped numbers stripe is 1
                // while |v-.5| < .16 and falls smoothly to 0 by .19, so the band from v≈.31 to .69
                // carries the colour and the rest fades to colours[0]. Solid numbers keep stripe 1
                // everywhere.
                float v=(y+.5f)/tex.height,stripe=number>8?1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.16f,.19f,Mathf.Abs(v-.5f))):1;
                tex.SetPixel(x,y,Color.Lerp(colours[0],colour,stripe));
            }
            tex.Apply(); material.mainTexture=tex; balls[number]=material;
        }
        var renderer=ball.GetComponent<Renderer>();
        renderer.sharedMaterial=balls[number];
        renderer.shadowCastingMode=ShadowCastingMode.On;
        renderer.receiveShadows=true;
    }

    static void BuildMaterials()
    {
        walnut=Surface("Oiled American walnut",new Color(.8f,.74f,.64f),0,.38f);
        walnut.mainTexture=Grain(256,new Color(.29f,.15f,.067f),new Color(.065f,.03f,.017f),false);
        felt=Surface("Forest tournament baize",new Color(.021f,.155f,.059f),0,.055f);
        felt.mainTexture=Weave(128); felt.mainTextureScale=new Vector2(18,9); AddNormal(felt,128,.13f);
        leather=Surface("Espresso leather",new Color(.052f,.031f,.019f),0,.3f); AddNormal(leather,128,.24f);
        brass=Surface("Brushed warm brass",new Color(.38f,.245f,.095f),.78f,.4f);
        ivory=Surface("Ivory inlay",new Color(.65f,.59f,.43f),.06f,.4f);
        maple=Surface("Maple shaft",new Color(.86f,.63f,.32f),0,.5f); maple.mainTexture=Grain(128,new Color(1,.93f,.78f),new Color(.69f,.43f,.19f),false);
        ebony=Surface("Ebony cue butt",new Color(.035f,.025f,.018f),0,.66f);
        chalk=Surface("Blue chalk tip",new Color(.09f,.29f,.46f),0,.08f);
    }
    /// <summary>
    /// Prefers the URP Lit shader and falls back to the built-in Standard shader; smoothness is
    /// written under both property names so whichever shader loaded reads it.
    /// </summary>
    static Material Surface(string name,Color color,float metal,float smooth)
    {
        var shader=Shader.Find("Universal Render Pipeline/Lit");
        if (shader==null) shader=Shader.Find("Standard");
        var material=new Material(shader){name=name,color=color};
        material.SetFloat("_Metallic",metal);material.SetFloat("_Smoothness",smooth);material.SetFloat("_Glossiness",smooth);
        return material;
    }
    /// <summary>
    /// Every sine is a whole number of periods over 0..1 (42π gives 21 cycles in u, 138π gives 69,
    /// and 2π and 6π in v), so the texture tiles without seams under Repeat.
    /// </summary>
    static Texture2D Grain(int size,Color light,Color dark,bool planks)
    {
        var tex=new Texture2D(size,size,TextureFormat.RGBA32,true){name="Seamless wood grain",wrapMode=TextureWrapMode.Repeat};
        for (int y=0;y<size;y++) for (int x=0;x<size;x++)
        {
            float u=(float)x/size,v=(float)y/size;
            float wave=Mathf.Sin(v*Mathf.PI*2)*.8f+Mathf.Sin(v*Mathf.PI*6)*.16f;
            float fibres=Mathf.Sin(u*Mathf.PI*42+wave)*.5f+.5f,micro=Mathf.Sin(u*Mathf.PI*138+wave*2)*.1f;
            // t spans .13 to .78: fibres*.45 covers 0–.45, micro adds ±.1 and .23 lifts it, so
            // plain grain never reaches the pure light or dark colour.
            float t=Mathf.Clamp01(fibres*.45f+micro+.23f);
            // With planks set, the first two columns of each quarter width (x = 0, 1, 64, 65… for
            // size 256) go fully dark as board seams.
            if (planks && x%(size/4)<2) t=1;
            tex.SetPixel(x,y,Color.Lerp(light,dark,t));
        }
        tex.Apply();return tex;
    }
    static Texture2D Weave(int size)
    {
        var tex=new Texture2D(size,size,TextureFormat.RGB24,true){name="Fine cloth weave",wrapMode=TextureWrapMode.Repeat};
        for (int y=0;y<size;y++) for (int x=0;x<size;x++)
        {
            // Brightness starts at .82, gains .065 on every fourth diagonal where (x+y) is a
            // multiple of 4, and shifts up to ±.025 by a sine jitter, giving values from .795 to
            // .91 that scale the material colour.
            float v=.82f+((x+y)%4==0?.065f:0)+Mathf.Sin(x*1.37f+y*7.31f)*.025f;
            tex.SetPixel(x,y,new Color(v,v,v));
        }
        tex.Apply();return tex;
    }
    /// <summary>
    /// The texture is created linear so the packed vectors are not gamma-corrected, and the keyword
    /// makes the shader sample the map.
    /// </summary>
    static void AddNormal(Material material,int size,float strength)
    {
        var tex=new Texture2D(size,size,TextureFormat.RGBA32,true,true){name="Micro surface normal",wrapMode=TextureWrapMode.Repeat};
        for (int y=0;y<size;y++) for (int x=0;x<size;x++)
        {
            float nx=Mathf.Sin(x*1.37f+y*7.31f)*strength,ny=Mathf.Sin(x*5.71f-y*1.17f)*strength;
            // nz restores unit length: at strength .13 the largest nx and ny give nz ≈ .983. Max
            // keeps the root's input from going negative, and the next line packs -1..1 into 0..1.
            float nz=Mathf.Sqrt(Mathf.Max(0,1-nx*nx-ny*ny));
            tex.SetPixel(x,y,new Color(nx*.5f+.5f,ny*.5f+.5f,nz*.5f+.5f,1));
        }
        tex.Apply();material.SetTexture("_BumpMap",tex);material.SetFloat("_BumpScale",.35f);material.EnableKeyword("_NORMALMAP");
    }
    /// <summary>
    /// Scales a unit cube to size and places it at a world position after parenting. The collider
    /// is removed so the decoration adds no physics contacts, and the transform is returned so
    /// callers can rotate it.
    /// </summary>
    static Transform Box(Transform parent,string name,Vector3 position,Vector3 size,Material material)
    {
        var b=GameObject.CreatePrimitive(PrimitiveType.Cube);b.name=name;b.transform.SetParent(parent,false);b.transform.position=position;b.transform.localScale=size;
        b.GetComponent<Renderer>().sharedMaterial=material;Object.Destroy(b.GetComponent<Collider>());return b.transform;
    }
    /// <summary>
    /// Hides the simulator's cue mesh and adds five turned sections along local y from -1 to 1.
    /// Each section starts where the last ends and shares its radius there (.8→.7, .7→.69, .69→.43,
    /// .43, .43→.42), so the profile is continuous. As children, they follow the cue's scale and
    /// motion.
    /// </summary>
    static void DressCue(GameObject cue)
    {
        cue.GetComponent<MeshRenderer>().enabled=false;
        CueSection(cue.transform,"Ebony grip",-1,-.33f,.8f,.7f,ebony);
        CueSection(cue.transform,"Brass joint",-.33f,-.3f,.7f,.69f,brass);
        CueSection(cue.transform,"Maple shaft",-.3f,.94f,.69f,.43f,maple);
        CueSection(cue.transform,"Ivory ferrule",.94f,.98f,.43f,.43f,ivory);
        CueSection(cue.transform,"Chalked tip",.98f,1f,.43f,.42f,chalk);
    }
    /// <summary>
    /// Builds an open tube without end caps between heights start and end. Each angle gives a
    /// vertex pair, even index at start and odd at end, and the sides+1 pairs repeat the seam so u
    /// runs 0 to 1 without wrapping.
    /// </summary>
    static void CueSection(Transform cue,string name,float start,float end,float radiusStart,float radiusEnd,Material material)
    {
        const int sides=20;
        var v=new Vector3[(sides+1)*2];var uv=new Vector2[v.Length];var tri=new int[sides*6];
        for (int i=0;i<=sides;i++)
        {
            float theta=i*Mathf.PI*2/sides;
            v[i*2]=new Vector3(Mathf.Cos(theta)*radiusStart,start,Mathf.Sin(theta)*radiusStart);
            v[i*2+1]=new Vector3(Mathf.Cos(theta)*radiusEnd,end,Mathf.Sin(theta)*radiusEnd);
            uv[i*2]=new Vector2((float)i/sides,0);uv[i*2+1]=new Vector2((float)i/sides,1);
            if (i!=sides)
            {
                int t=i*6,base_=i*2;
                // Two triangles join pair i to pair i+1; with 20 sides that makes 120 indices.
                tri[t]=base_;tri[t+1]=base_+1;tri[t+2]=base_+2;tri[t+3]=base_+2;tri[t+4]=base_+1;tri[t+5]=base_+3;
            }
        }
        var mesh=new Mesh{name=name,vertices=v,uv=uv,triangles=tri};mesh.RecalculateNormals();mesh.RecalculateBounds();
        var obj=new GameObject(name,typeof(MeshFilter),typeof(MeshRenderer));obj.transform.SetParent(cue,false);
        obj.GetComponent<MeshFilter>().sharedMesh=mesh;obj.GetComponent<MeshRenderer>().sharedMaterial=material;
    }
    /// <summary>
    /// UV sphere of radius .5. For 40 × 24 it makes 41 × 25 = 1025 vertices, with the seam column
    /// and pole rows duplicated so UVs span 0..1, and 40 × 24 × 6 = 5760 triangle indices.
    /// </summary>
    static Mesh Sphere(int longitude,int latitude)
    {
        var v=new Vector3[(longitude+1)*(latitude+1)];var n=new Vector3[v.Length];var uv=new Vector2[v.Length];var tri=new int[longitude*latitude*6];
        for (int y=0;y<=latitude;y++) for (int x=0;x<=longitude;x++)
        {
            float theta=x*Mathf.PI*2/longitude,phi=y*Mathf.PI/latitude;int index=y*(longitude+1)+x;
            // phi runs from 0 at +y to π at -y, so v = 0 is the top pole and the ball stripe at v
            // = .5 falls on the equator. Normals are set to the exact unit directions rather than
            // recalculated.
            n[index]=new Vector3(Mathf.Sin(phi)*Mathf.Cos(theta),Mathf.Cos(phi),Mathf.Sin(phi)*Mathf.Sin(theta));v[index]=n[index]*.5f;
            uv[index]=new Vector2((float)x/longitude,(float)y/latitude);
            if (x!=longitude && y!=latitude)
            {
                // Each grid cell becomes two triangles linking row y to row y+1; index+longitude+1
                // is the vertex directly below index.
                int t=(y*longitude+x)*6;tri[t]=index;tri[t+1]=index+1;tri[t+2]=index+longitude+1;tri[t+3]=index+1;tri[t+4]=index+longitude+2;tri[t+5]=index+longitude+1;
            }
        }
        // Tangents are derived from the supplied UVs and normals so normal-mapped shading works on
        // the sphere.
        var mesh=new Mesh{name="Smooth phenolic sphere",vertices=v,normals=n,uv=uv,triangles=tri};mesh.RecalculateTangents();mesh.RecalculateBounds();return mesh;
    }
    /// <summary>
    /// Flat ring in the xz plane: even vertices lie on the inner radius and odd ones on the outer,
    /// with the first angle repeated to close the loop. The winding is reversed from CueSection's
    /// so the front faces point up.
    /// </summary>
    static Mesh Ring(float inner,float outer,int sides)
    {
        var v=new Vector3[(sides+1)*2];var tri=new int[sides*6];
        for (int i=0;i<=sides;i++)
        {
            Vector3 d=new Vector3(Mathf.Cos(i*Mathf.PI*2/sides),0,Mathf.Sin(i*Mathf.PI*2/sides));
            v[i*2]=d*inner;v[i*2+1]=d*outer;
            if (i!=sides)
            {
                int t=i*6,base_=i*2; tri[t]=base_;tri[t+1]=base_+2;tri[t+2]=base_+1;tri[t+3]=base_+1;tri[t+4]=base_+2;tri[t+5]=base_+3;
            }
        }
        var mesh=new Mesh{name="Pocket collar",vertices=v,triangles=tri};mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;
    }
    static void SetupLight(Transform root)
    {
        // Existing directional lights are disabled, not destroyed, so the two created below are
        // the only enabled directional lights.
        foreach (var old in Object.FindObjectsByType<Light>()) if (old.type==LightType.Directional) old.enabled=false;
        var sun=new GameObject("Warm club softbox").AddComponent<Light>();
        // Key light: warm and pitched 62° down, with soft shadows at .65 strength.
        sun.transform.SetParent(root,false);sun.transform.rotation=Quaternion.Euler(62,-32,0);sun.type=LightType.Directional;sun.color=new Color(1,.89f,.71f);sun.intensity=1.3f;sun.shadows=LightShadows.Soft;sun.shadowStrength=.65f;sun.shadowBias=.02f;sun.shadowNormalBias=.015f;
        var fill=new GameObject("Muted warm room bounce").AddComponent<Light>();
        // Fill from another direction at .18 intensity, casting no shadows.
        fill.transform.SetParent(root,false);fill.transform.rotation=Quaternion.Euler(28,135,0);fill.type=LightType.Directional;fill.color=new Color(.85f,.83f,.73f);fill.intensity=.18f;fill.shadows=LightShadows.None;
        // sun names the main light; trilight ambient blends separate sky, horizon and ground
        // colours.
        RenderSettings.sun=sun;RenderSettings.ambientMode=AmbientMode.Trilight;RenderSettings.ambientSkyColor=new Color(.19f,.19f,.16f);RenderSettings.ambientEquatorColor=new Color(.095f,.1f,.075f);RenderSettings.ambientGroundColor=new Color(.07f,.048f,.027f);
        // Reflections come from the generated cubemap rather than the skybox.
        RenderSettings.defaultReflectionMode=DefaultReflectionMode.Custom;RenderSettings.customReflectionTexture=ReflectionRoom();RenderSettings.reflectionIntensity=.64f;
    }
    static Cubemap ReflectionRoom()
    {
        // A half-float format keeps the panel's values above 1.
        const int size=64;var cubemap=new Cubemap(size,TextureFormat.RGBAHalf,true){name="Club softbox reflections"};
        for (int face=0;face<6;face++)
        {
            Color[] pixels=new Color[size*size];
            for (int y=0;y<size;y++) for (int x=0;x<size;x++)
            {
                // a and b map pixel centres to -1..1, and the switch turns each face's (a,b) into
                // a direction for faces +X, -X, +Y, -Y, +Z and -Z in that order.
                float a=(x+.5f)*2/size-1,b=(y+.5f)*2/size-1;Vector3 n;
                switch(face){case 0:n=new Vector3(1,-b,-a);break;case 1:n=new Vector3(-1,-b,a);break;case 2:n=new Vector3(a,1,b);break;case 3:n=new Vector3(a,-1,-b);break;case 4:n=new Vector3(a,-b,1);break;default:n=new Vector3(-a,-b,-1);break;}
                n.Normalize();Color c=Color.Lerp(new Color(.09f,.065f,.04f),new Color(.2f,.23f,.23f),n.y*.5f+.5f);
                // panel is 1 where n.y exceeds .72 and |n.z| is below .22, fading out by .65 and
                // .3: a bright overhead strip along x. Straight up, (0,1,0) gives base
                // (.2,.23,.23) plus the full (2.8,2.4,1.7), about (3.0,2.63,1.93).
                float panel=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.65f,.72f,n.y))*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.22f,.3f,Mathf.Abs(n.z))));
                c+=new Color(2.8f,2.4f,1.7f)*panel; pixels[y*size+x]=c;
            }
            cubemap.SetPixels(pixels,(CubemapFace)face);
        }
        // Generates mip levels and keeps the pixels readable.
        cubemap.Apply(true,false);return cubemap;
    }
}
}
