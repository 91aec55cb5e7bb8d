// Stand-in for the game's hitscan guns and coins (Assembly-CSharp): the revolver shoots by raycast and throws Rigidbody coins, the shotgun fires a pellet spread.
using UnityEngine;

public class Revolver : MonoBehaviour
{
    public GameObject coin;
    public int damage = 1;
    public float shootCooldown = 0.4f;
    private float nextShot;

    private void Awake()
    {
        if (coin == null) coin = Coin.MakePrefab(transform);
    }

    // Reads this frame's press edge, so no remembered frame is saved or restored with the gun.
    private void Update()
    {
        PlayerInput input = Weapons.Input;
        if (input == null) return;
        bool fire = input.Fire1.WasPerformedThisFrame, throwCoin = input.Fire2.WasPerformedThisFrame;
        if (!Weapons.CanAct) return;
        if (fire && Time.time >= nextShot) Shoot();
        if (throwCoin) ThrowCoin();
    }

    public void Shoot()
    {
        nextShot = Time.time + shootCooldown;
        Transform cam = CameraController.Instance.transform;
        Weapons.Hitscan(cam.position, cam.forward, damage);
    }

    public void ThrowCoin()
    {
        Transform cam = CameraController.Instance.transform;
        GameObject c = Instantiate(coin, cam.position + cam.forward, Quaternion.identity);
        c.SetActive(true);
        Vector3 inherit = NewMovement.Instance != null ? NewMovement.Instance.rb.velocity : Vector3.zero;
        c.GetComponent<Rigidbody>().velocity = cam.forward * 20f + Vector3.up * 15f + inherit;
    }
}

public class Shotgun : MonoBehaviour
{
    public bool gunReady = true;
    public int pellets = 6;

    private void Update()
    {
        PlayerInput input = Weapons.Input;
        if (input == null) return;
        if (!input.Fire1.WasPerformedThisFrame || !gunReady || !Weapons.CanAct) return;
        Transform cam = CameraController.Instance.transform;
        for (int i = 0; i < pellets; i++)
        {
            Vector3 spread = Random.insideUnitSphere * 0.08f;
            Weapons.Hitscan(cam.position, (cam.forward + spread).normalized, 1);
        }
        gunReady = false;
        Invoke("Ready", 0.9f);
    }

    private void Ready() { gunReady = true; }
}

public class Coin : MonoBehaviour
{
    public bool shot, shotByEnemy;
    public float power = 1f;
    public int ricochets;
    public Transform target;
    public Rigidbody rb;
    private float spawnTime, shotTime;

    // The inactive template the revolver clones ("NewCoin(Clone)").
    public static GameObject MakePrefab(Transform parent)
    {
        var go = new GameObject("NewCoin");
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        go.layer = LayerMaskDefaults.ProjectileLayer;
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.drag = 0.5f;
        go.AddComponent<SphereCollider>().radius = 0.4f;
        go.AddComponent<Coin>();
        return go;
    }

    private void Awake() { rb = GetComponent<Rigidbody>(); }

    private void Start() { spawnTime = Time.time; }

    private void FixedUpdate()
    {
        if (shot)
        {
            if (Time.time - shotTime >= 0.1f) Destroy(gameObject);
            return;
        }
        Vector3 v = rb.velocity;
        bool landed = v.sqrMagnitude > 0f && Physics.Raycast(rb.position, v.normalized, v.magnitude * Time.fixedDeltaTime + 0.4f,
            LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore);
        if (landed || Time.time - spawnTime > 5f) Destroy(gameObject);
    }

    // A shot coin bounces the shot to the nearest living enemy with extra power.
    public void Ricochet(int damage)
    {
        if (shot) return;
        shot = true;
        shotTime = Time.time;
        ricochets++;
        power += 1f;
        EnemyIdentifier best = null;
        float bestDist = float.MaxValue;
        foreach (EnemyIdentifier eid in FindObjectsOfType<EnemyIdentifier>())
        {
            float d = (eid.transform.position - transform.position).sqrMagnitude;
            if (!eid.dead && d < bestDist) { best = eid; bestDist = d; }
        }
        if (best == null) return;
        target = best.transform;
        best.DeliverDamage(damage * power, false);
    }
}

// Shared weapon helpers: the player's input, whether the player may act, and the hitscan ray.
internal static class Weapons
{
    public static PlayerInput Input { get { return InputManager.Instance != null ? InputManager.Instance.InputSource : null; } }

    public static bool CanAct
    {
        get
        {
            NewMovement nm = NewMovement.Instance;
            OptionsManager options = OptionsManager.Instance;
            return nm != null && nm.activated && !nm.dead && (options == null || !options.paused) && CameraController.Instance != null;
        }
    }

    public static void Hitscan(Vector3 origin, Vector3 direction, float damage)
    {
        int mask = LayerMaskDefaults.Get(LMD.Environment) | (1 << LayerMaskDefaults.EnemyLayer) | (1 << LayerMaskDefaults.ProjectileLayer);
        if (!Physics.Raycast(origin, direction, out RaycastHit hit, 1000f, mask, QueryTriggerInteraction.Ignore)) return;
        Coin coin = hit.collider.GetComponent<Coin>();
        if (coin != null) { coin.Ricochet((int)damage); return; }
        EnemyIdentifierIdentifier part = hit.collider.GetComponent<EnemyIdentifierIdentifier>();
        if (part != null && part.eid != null) { part.eid.DeliverDamage(damage, hit.collider.gameObject == part.eid.weakPoint); return; }
        Breakable breakable = hit.collider.GetComponentInParent<Breakable>();
        if (breakable != null) breakable.Break();
    }
}
