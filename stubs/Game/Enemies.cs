// Stand-in for the game's enemies (Assembly-CSharp): EnemyIdentifier with health and hitboxes, a ranged enemy firing Projectiles on a timer drawn from UnityEngine.Random and System.Random.
using UnityEngine;

public enum EnemyType { Filth, Stray }

public class EnemyIdentifier : MonoBehaviour
{
    public EnemyType enemyType;
    public float health = 3f;
    public bool dead;
    public GameObject weakPoint;
    public EnemyIdentifierIdentifier[] limbs;
    public string overrideFullName;

    // A weak point hit counts double.
    public void DeliverDamage(float multiplier, bool weakPointHit)
    {
        if (dead) return;
        health -= weakPointHit ? multiplier * 2f : multiplier;
        if (StatsManager.Instance != null) StatsManager.Instance.stylePoints += weakPointHit ? 60 : 20;
        if (health <= 0f) Death();
    }

    public void Death()
    {
        if (dead) return;
        dead = true;
        health = 0f;
        transform.rotation = Quaternion.Euler(90f, transform.eulerAngles.y, 0f);
        if (StatsManager.Instance != null) StatsManager.Instance.Kill();
    }
}

public class EnemyIdentifierIdentifier : MonoBehaviour
{
    public EnemyIdentifier eid;
}

public class RangedEnemy : MonoBehaviour
{
    public EnemyIdentifier eid;
    public float projectileSpeed = 25f;
    private System.Random rand;
    private float cooldown; // seconds until the next shot, counted down each frame so a savestate holds it as plain state

    private void Start()
    {
        eid = GetComponent<EnemyIdentifier>();
        rand = new System.Random(System.Environment.TickCount);
        cooldown = NextDelay();
    }

    private float NextDelay() { return 1f + Random.value * 1.5f + (float)rand.NextDouble(); }

    private void Update()
    {
        cooldown -= Time.deltaTime;
        NewMovement nm = NewMovement.Instance;
        if (eid.dead || nm == null || !nm.activated || nm.dead || cooldown > 0f) return;
        cooldown = NextDelay();
        Vector3 from = transform.position + Vector3.up * 0.5f;
        Vector3 aim = (nm.transform.position - from).normalized + Random.insideUnitSphere * 0.03f;
        int difficulty = PrefsManager.Instance != null ? PrefsManager.Instance.GetInt("difficulty", 2) : 2;
        Projectile.Spawn(from + aim.normalized, aim.normalized * projectileSpeed * (1f + 0.1f * difficulty));
    }
}

public class Projectile : MonoBehaviour
{
    public int damage = 10;
    public bool friendly, playerBullet, parried;
    public Rigidbody rb;
    private float spawnTime;

    public static Projectile Spawn(Vector3 position, Vector3 velocity)
    {
        var go = new GameObject("Projectile");
        go.layer = LayerMaskDefaults.ProjectileLayer;
        go.transform.position = position;
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.useGravity = false;
        body.velocity = velocity;
        SphereCollider col = go.AddComponent<SphereCollider>();
        col.radius = 0.5f;
        col.isTrigger = true;
        Projectile p = go.AddComponent<Projectile>();
        p.rb = body;
        return p;
    }

    private void Start() { spawnTime = Time.time; }

    private void FixedUpdate()
    {
        Vector3 p = rb.position, v = rb.velocity;
        if (!parried)
        {
            NewMovement nm = NewMovement.Instance;
            if (nm != null && !nm.dead && (nm.transform.position - p).magnitude < 1.2f)
            {
                nm.GetHurt(damage);
                Destroy(gameObject);
                return;
            }
        }
        else
        {
            foreach (EnemyIdentifier eid in FindObjectsOfType<EnemyIdentifier>())
            {
                if (eid.dead || (eid.transform.position - p).magnitude > 1.5f) continue;
                eid.DeliverDamage(5f, false);
                Destroy(gameObject);
                return;
            }
        }
        bool hitWall = v.sqrMagnitude > 0f && Physics.Raycast(p, v.normalized, v.magnitude * Time.fixedDeltaTime + 0.5f,
            LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore);
        if (hitWall || Time.time - spawnTime > 6f) Destroy(gameObject);
    }

    // A punched projectile flies back along the camera's aim, twice as fast, and hurts enemies.
    public void Parry(Vector3 direction)
    {
        parried = friendly = playerBullet = true;
        rb.velocity = direction.normalized * rb.velocity.magnitude * 2f;
    }
}
