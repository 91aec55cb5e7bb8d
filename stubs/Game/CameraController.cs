// Stand-in for the game's CameraController (Assembly-CSharp): mouse delta turns rotationX (pitch, up positive) and rotationY (yaw), applied to the camera and the player.
using UnityEngine;
using UnityEngine.InputSystem;

public class CameraController : MonoSingleton<CameraController>
{
    public float rotationX, rotationY;
    public Camera cam;
    public Camera hudCamera;
    public GameObject player;
    public float sensitivity = 0.1f;

    protected override void Awake()
    {
        base.Awake();
        cam = GetComponent<Camera>();
    }

    private void Start()
    {
        Transform hud = transform.Find("HUD Camera");
        if (hud != null) hudCamera = hud.GetComponent<Camera>();
        if (player != null) rotationY = player.transform.eulerAngles.y;
    }

    public void Update()
    {
        OptionsManager options = OptionsManager.Instance;
        NewMovement nm = NewMovement.Instance;
        if (Mouse.current != null && (options == null || !options.paused) && (nm == null || !nm.dead))
        {
            Vector2 delta = Mouse.current.delta.ReadValue();
            rotationY += delta.x * sensitivity;
            rotationX += delta.y * sensitivity;
        }
        Apply();
    }

    public void LateUpdate()
    {
        Apply();
    }

    private void Apply()
    {
        rotationX = Mathf.Clamp(rotationX, -90f, 90f);
        transform.localRotation = Quaternion.Euler(-rotationX, 0f, 0f);
        if (player == null) return;
        Quaternion yaw = Quaternion.Euler(0f, rotationY, 0f);
        player.transform.rotation = yaw;
        Rigidbody body = player.GetComponent<Rigidbody>();
        if (body != null) body.rotation = yaw;
    }
}
