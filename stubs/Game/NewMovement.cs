// Stand-in for the game's player movement (Assembly-CSharp): walks, jumps, slides, dashes and slams from the InputManager's action states and stands on the floor.
using UnityEngine;

public class NewMovement : MonoSingleton<NewMovement>
{
    public Rigidbody rb;
    public CapsuleCollider playerCollider;
    public GroundCheck gc;
    public bool activated;
    public int hp = 100;
    public float antiHp;
    public float boostCharge = 300f;
    public bool sliding, boost, jumping, jumpCooldown, walking, dead;
    public float fallTime, slamCooldown;
    public float slideTimestamp, jumpTimestamp;
    public Component ridingRocket;
    public float walkSpeed = 16f, jumpPower = 15f, dashSpeed = 48f, slideSpeed = 24f, airAcceleration = 60f, extraGravity = 30f;

    private Vector3 slideDirection, dashDirection;
    private float boostLeft;
    private float forwardAxis, rightAxis;
    private bool slideInput, jumpLatched, dodgeLatched;

    private void Start()
    {
        // The level start: control is given after a short delay of game time.
        Invoke("Activate", 0.5f);
    }

    private void Activate() { activated = true; }

    private void JumpReady() { jumpCooldown = false; }

    // Input is read each frame for the next fixed steps; a press is latched until a fixed step takes it.
    private void Update()
    {
        PlayerInput input = InputManager.Instance != null ? InputManager.Instance.InputSource : null;
        if (input == null) return;
        forwardAxis = (input.W.IsPressed ? 1f : 0f) - (input.S.IsPressed ? 1f : 0f);
        rightAxis = (input.D.IsPressed ? 1f : 0f) - (input.A.IsPressed ? 1f : 0f);
        slideInput = input.Slide.IsPressed;
        jumpLatched |= input.Jump.WasPerformedThisFrame;
        dodgeLatched |= input.Dodge.WasPerformedThisFrame;
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        float halfHeight = playerCollider.height * 0.5f;
        bool grounded = gc.Check(rb, halfHeight);
        if (grounded) { fallTime = 0f; jumping = false; gc.heavyFall = false; }
        else fallTime += dt;

        Vector3 move = Vector3.zero;
        bool jumpPress = false, dodgePress = false, slideHeld = false;
        OptionsManager options = OptionsManager.Instance;
        if (activated && !dead && (options == null || !options.paused))
        {
            move = transform.forward * forwardAxis + transform.right * rightAxis;
            if (move.sqrMagnitude > 1f) move.Normalize();
            jumpPress = jumpLatched;
            dodgePress = dodgeLatched;
            slideHeld = slideInput;
        }
        jumpLatched = dodgeLatched = false;

        Vector3 v = rb.velocity;
        if (dodgePress && boostCharge >= 100f)
        {
            boostCharge -= 100f;
            boost = true;
            boostLeft = 0.25f;
            sliding = false;
            dashDirection = move.sqrMagnitude > 0f ? move : transform.forward;
        }
        if (slideHeld && grounded && !sliding && !boost)
        {
            sliding = true;
            slideTimestamp = Time.time;
            slideDirection = move.sqrMagnitude > 0f ? move : transform.forward;
        }
        else if (!slideHeld) sliding = false;
        if (slideHeld && !grounded && !gc.heavyFall && !boost && fallTime > 0.1f)
        {
            gc.heavyFall = true;
            v = new Vector3(0f, -50f, 0f);
        }

        if (boost)
        {
            v = dashDirection * dashSpeed;
            boostLeft -= dt;
            if (boostLeft <= 0f) boost = false;
        }
        else if (sliding) v = new Vector3(slideDirection.x * slideSpeed, v.y, slideDirection.z * slideSpeed);
        else if (grounded) v = new Vector3(move.x * walkSpeed, v.y, move.z * walkSpeed);
        else if (move.sqrMagnitude > 0f && !gc.heavyFall)
        {
            Vector3 flat = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), move * walkSpeed, airAcceleration * dt);
            v = new Vector3(flat.x, v.y, flat.z);
        }

        if (jumpPress && grounded && !jumpCooldown)
        {
            v.y = jumpPower;
            jumping = true;
            jumpCooldown = true;
            jumpTimestamp = Time.time;
            sliding = false;
            grounded = gc.onGround = false;
            Invoke("JumpReady", 0.25f);
        }
        if (!grounded && !boost) v.y -= extraGravity * dt;
        walking = grounded && move.sqrMagnitude > 0f && !sliding;
        rb.useGravity = !grounded && !boost;
        rb.velocity = v;

        if (!boost) boostCharge = Mathf.Min(300f, boostCharge + 70f * dt);
        antiHp = Mathf.Max(0f, antiHp - 15f * dt);
        if (rb.position.y < -50f && !dead) GetHurt(999);
    }

    public void GetHurt(int damage)
    {
        if (dead || damage <= 0) return;
        hp = Mathf.Max(0, hp - damage);
        antiHp = Mathf.Min(100f - hp, antiHp + damage * 0.35f);
        if (ChallengeManager.Instance != null) ChallengeManager.Instance.challengeFailed = true;
        if (hp == 0)
        {
            dead = true;
            activated = false;
        }
    }
}

// The player's ground probe: a ray down from the body's centre against the environment.
public class GroundCheck : MonoBehaviour
{
    public bool onGround, heavyFall;

    // Stands the body on the ground it touches (no contact solver does it for us).
    public bool Check(Rigidbody rb, float halfHeight)
    {
        Vector3 p = rb.position;
        onGround = false;
        if (rb.velocity.y <= 0.01f && Physics.Raycast(p, Vector3.down, out RaycastHit hit, halfHeight + 0.1f,
            LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
        {
            onGround = true;
            rb.position = new Vector3(p.x, hit.point.y + halfHeight, p.z);
            rb.velocity = new Vector3(rb.velocity.x, 0f, rb.velocity.z);
        }
        return onGround;
    }
}
