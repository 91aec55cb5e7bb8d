// Stand-in for the game's level pieces (Assembly-CSharp): a Door that opens when the player comes near, a Breakable, a CheckPoint trigger volume, and the layer masks.
using UnityEngine;

public enum LMD { Environment, Enemies, Player }

public class LayerMaskDefaults
{
    public const int PlayerLayer = 2, EnvironmentLayer = 8, EnemyLayer = 10, ProjectileLayer = 14, OutdoorsLayer = 24;

    public static LayerMask Get(LMD lmd)
    {
        switch (lmd)
        {
            case LMD.Environment: return (1 << EnvironmentLayer) | (1 << OutdoorsLayer);
            case LMD.Enemies: return 1 << EnemyLayer;
            default: return 1 << PlayerLayer;
        }
    }
}

public class Door : MonoBehaviour
{
    public bool open, locked, isFullyOpened, isFullyClosed = true, inPos = true;
    public int requests, openLocks;
    public Vector3 targetPos, closedPos;
    public Vector3 openOffset = new Vector3(0f, 5f, 0f);
    public float openDistance = 8f, speed = 10f;

    private void Start() { closedPos = targetPos = transform.position; }

    private void Update()
    {
        NewMovement nm = NewMovement.Instance;
        bool near = nm != null && (nm.transform.position - closedPos).magnitude < openDistance;
        if (near && !open && !locked) Open();
        else if (!near && open) Close();
        transform.position = Vector3.MoveTowards(transform.position, targetPos, speed * Time.deltaTime);
        inPos = transform.position == targetPos;
        isFullyOpened = open && inPos;
        isFullyClosed = !open && inPos;
    }

    public void Open()
    {
        open = true;
        requests++;
        targetPos = closedPos + openOffset;
    }

    public void Close()
    {
        open = false;
        targetPos = closedPos;
    }
}

public class Breakable : MonoBehaviour
{
    public bool broken;
    public GameObject[] destroyOnBreak = new GameObject[0];

    public void Break()
    {
        if (broken) return;
        broken = true;
        if (StatsManager.Instance != null) StatsManager.Instance.stylePoints += 10;
        foreach (GameObject g in destroyOnBreak) if (g != null) Destroy(g);
        Destroy(gameObject);
    }
}

// A level trigger volume (its BoxCollider is a trigger); the plug-in finds it by type name.
public class CheckPoint : MonoBehaviour { }
