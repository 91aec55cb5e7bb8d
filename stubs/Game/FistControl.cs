// Stand-in for the game's arms (Assembly-CSharp): FistControl spawns the arms the loadout allows and punches what is in reach, with a hitstop.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class FistControl : MonoSingleton<FistControl>
{
    public ForcedLoadout forcedLoadout;
    public List<int> spawnedArmNums = new List<int>();
    public List<GameObject> spawnedArms = new List<GameObject>();
    public int currentVarNum = -1;
    public int currentOrderNum;
    public string blueArm = "Arm Blue", redArm = "Arm Red", goldArm = "Arm Gold";
    public float reach = 4f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        ResetFists();
    }

    // Respawns the arms: blue unless the loadout forces it off, red and gold when owned and enabled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetFists()
    {
        foreach (GameObject arm in spawnedArms) Destroy(arm);
        spawnedArms.Clear();
        spawnedArmNums.Clear();
        PrefsManager prefs = PrefsManager.Instance;
        VariantSetting forced = forcedLoadout != null ? forcedLoadout.arm : null;
        int blue = forced != null ? forced.blueVariant : 0, red = forced != null ? forced.redVariant : 0;
        if ((Pref(prefs, "arm0") && blue == 0) || blue == 1) Spawn(0, blueArm);
        if (red == 1 || (red != 2 && Pref(prefs, "arm1") && GameProgressSaver.CheckGear("arm1") == 1)) Spawn(1, redArm);
        if (Pref(prefs, "arm3") && GameProgressSaver.CheckGear("arm3") == 1) Spawn(3, goldArm);
        if (spawnedArmNums.Count > 0) ForceArm(spawnedArmNums[0], false);
        else currentVarNum = -1;
    }

    private static bool Pref(PrefsManager prefs, string arm) { return prefs == null || prefs.GetInt("weapon." + arm, 1) == 1; }

    private void Spawn(int number, string key)
    {
        GameObject arm = Instantiate(AssetHelper.LoadPrefab(key), transform, false);
        arm.name = key;
        arm.SetActive(false);
        spawnedArms.Add(arm);
        spawnedArmNums.Add(number);
    }

    public bool ForceArm(int varNum, bool animation = false)
    {
        int index = spawnedArmNums.IndexOf(varNum);
        if (index < 0) return false;
        currentVarNum = varNum;
        currentOrderNum = index;
        for (int i = 0; i < spawnedArms.Count; i++) spawnedArms[i].SetActive(i == index);
        return true;
    }

    private void Update()
    {
        PlayerInput input = Weapons.Input;
        if (input == null) return;
        bool punch = input.Punch.WasPerformedThisFrame, change = input.ChangeFist.WasPerformedThisFrame;
        if (!Weapons.CanAct) return;
        if (change && spawnedArmNums.Count > 1) ForceArm(spawnedArmNums[(currentOrderNum + 1) % spawnedArmNums.Count]);
        if (punch && currentVarNum >= 0) Punch();
    }

    // Hits the nearest living enemy in reach in front of the camera (a hitstop), parries a projectile in reach, or breaks a breakable.
    public void Punch()
    {
        Transform cam = CameraController.Instance.transform;
        Projectile parried = null;
        foreach (Projectile p in FindObjectsOfType<Projectile>())
            if (!p.parried && InReach(cam, p.transform.position)) { parried = p; break; }
        if (parried != null)
        {
            parried.Parry(cam.forward);
            TimeController.Instance.ParryFlash();
            return;
        }
        EnemyIdentifier target = null;
        float best = float.MaxValue;
        foreach (EnemyIdentifier eid in FindObjectsOfType<EnemyIdentifier>())
        {
            float d = (eid.transform.position - cam.position).sqrMagnitude;
            if (!eid.dead && d < best && InReach(cam, eid.transform.position)) { target = eid; best = d; }
        }
        if (target != null)
        {
            target.DeliverDamage(currentVarNum == 1 ? 3f : 1f, false);
            TimeController.Instance.HitStop(0.1f);
            return;
        }
        if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, reach, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
        {
            Breakable breakable = hit.collider.GetComponentInParent<Breakable>();
            if (breakable != null) breakable.Break();
        }
    }

    private bool InReach(Transform cam, Vector3 point)
    {
        Vector3 to = point - cam.position;
        return to.magnitude <= reach && Vector3.Dot(to.normalized, cam.forward) > 0.5f;
    }
}

public class AssetHelper
{
    static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

    // The arm prefabs, built in code once and kept as inactive templates.
    public static GameObject LoadPrefab(string key)
    {
        if (Prefabs.TryGetValue(key, out GameObject prefab) && prefab != null) return prefab;
        prefab = new GameObject(key);
        prefab.SetActive(false);
        Object.DontDestroyOnLoad(prefab);
        Prefabs[key] = prefab;
        return prefab;
    }
}

public class HudController : MonoSingleton<HudController>
{
    public bool altHud;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}
