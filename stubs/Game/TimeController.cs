// Stand-in for the game's TimeController (Assembly-CSharp): hitstops stop game time (timeScale 0) until ContinueTime, which an unscaled timer calls.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class TimeController : MonoSingleton<TimeController>
{
    public float currentStop;
    public GameObject parryFlash;
    [SerializeField] private AudioMixer[] audmix;
    public bool parryFlashEnabled = true;
    public bool controlPitch = true;
    public float timeScale = 1f;

    // The one pending real-time wait: the longest stop running.
    private float waitLeft;
    private float waitLength;
    private bool waitTrueStop;

    protected override void Awake()
    {
        base.Awake();
        audmix = new[] { new AudioMixer { name = "AllAudio" } };
        parryFlash = new GameObject("ParryFlash");
        parryFlash.transform.SetParent(transform, false);
        parryFlash.SetActive(false);
        SetAllPitch(1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitStop(float length)
    {
        if (length > currentStop) StartStop(length, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrueStop(float length)
    {
        if (length > currentStop)
        {
            StartStop(length, true);
            if (controlPitch) SetAllPitch(0f);
        }
    }

    private void StartStop(float length, bool trueStop)
    {
        currentStop = length;
        Time.timeScale = 0f;
        waitLeft = waitLength = length;
        waitTrueStop = trueStop;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContinueTime(float length, bool trueStop)
    {
        if (length < currentStop) return;
        currentStop = 0f;
        OptionsManager options = OptionsManager.Instance;
        Time.timeScale = options != null && options.paused ? 0f : timeScale;
        if (trueStop && controlPitch) SetAllPitch(1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ParryFlash()
    {
        if (parryFlashEnabled && parryFlash != null)
        {
            parryFlash.SetActive(true);
            Invoke("HideFlash", 0.1f);
        }
        TrueStop(0.25f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideFlash()
    {
        if (parryFlash != null) parryFlash.SetActive(false);
    }

    public void SetAllPitch(float pitch)
    {
        foreach (AudioMixer mixer in audmix) mixer.SetFloat("allPitch", pitch);
    }

    private void Update()
    {
        if (waitLeft <= 0f) return;
        waitLeft -= Time.unscaledDeltaTime;
        if (waitLeft <= 0f) ContinueTime(waitLength, waitTrueStop);
    }
}
