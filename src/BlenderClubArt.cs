/*
 * Both methods return false without touching the scene when their prefab is missing, which lets
 * BilliardsArt fall back to its procedural look. DressBall caches one material per clamped ball
 * number in BallMaterials and reuses it for every ball with that number.
 */
using UnityEngine;

namespace Seldavan
{
// Loads the exported table, room and cue models, then dresses the
// existing simulator bodies without changing game logic.
public static class BlenderClubArt
{
    static readonly Material[] BallMaterials = new Material[16];
    static GameObject ballModel;

    /// <summary>
    /// All three prefabs must load or nothing is created; the root's name is the one
    /// BilliardsArt.Install checks to avoid a second build.
    /// </summary>
    public static bool Install(out Transform root)
    {
        root = null;
        var table = Resources.Load<GameObject>("Club/Models/ClubTable");
        var room = Resources.Load<GameObject>("Club/Models/ClubRoom");
        var cue = Resources.Load<GameObject>("Club/Models/ClubCue");
        if (table==null||room==null||cue==null) return false;
        root=new GameObject("Seldavan club art").transform;
        foreach (var simulatorBody in Object.FindObjectsByType<Renderer>())
        switch (simulatorBody.name)
        {
            case "Frame": case "Cloth": case "Long cushion": case "End cushion":
            // These renderers are only disabled, so their objects stay in the scene while only the
            // imported models show.
            case "Pocket": case "Table pedestal": case "Leg": simulatorBody.enabled=false; break;
            case "Cue stick":
                simulatorBody.enabled=false;
                // The cue model sits in a scaled holder parented to the hidden simulator cue, so
                // it follows that cue's transform.
                var model=new GameObject("Blender maple and ebony cue").transform;
                model.SetParent(simulatorBody.transform,false);
                model.localScale=new Vector3(90.909091f,3.125f,90.909091f);
                model.localPosition=new Vector3(0,-1.2656252f,0);
                Object.Instantiate(cue,model,false);
                break;
        }
        Object.Instantiate(table,root,false).name="Blender walnut tournament table";
        Object.Instantiate(room,root,false).name="Blender club interior";
        return true;
    }

    public static bool DressBall(GameObject ball,int number)
    {
        // A failed load is retried on every call until it succeeds.
        if (ballModel==null) ballModel=Resources.Load<GameObject>("Club/Models/ClubBall");
        if (ballModel==null) return false;
        number=Mathf.Clamp(number,0,15);
        if (BallMaterials[number]==null)
        {
            // Copies the model's own material and swaps in the per-number texture, for example
            // Ball_07 for number 7.
            var material=new Material(ballModel.GetComponentInChildren<Renderer>().sharedMaterial){name="Numbered phenolic ball "+number};
            var texture=Resources.Load<Texture2D>("Club/Textures/Ball_"+number.ToString("00"));
            material.SetTexture("_BaseMap",texture);
            BallMaterials[number]=material;
        }
        ball.GetComponent<Renderer>().enabled=false;
        var model=Object.Instantiate(ballModel,ball.transform,false);
        model.name="Blender numbered ball";
        // The fixed tilt is applied on top of the model's own local rotation.
        model.transform.localRotation=Quaternion.Euler(55,35,0)*model.transform.localRotation;
        foreach (var r in model.GetComponentsInChildren<Renderer>())
        {
            r.sharedMaterial=BallMaterials[number];
            r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;
            r.receiveShadows=true;
        }
        return true;
    }
}
}
