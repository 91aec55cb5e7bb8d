// Stand-in for the game's level stats, challenge and options (Assembly-CSharp): the level clock, kills, style and ranks; Escape pauses.
using UnityEngine;

public class RankText
{
    public string text = string.Empty;
}

public class FinalRank
{
    public RankText timeRank = new RankText(), killsRank = new RankText(), styleRank = new RankText(), totalRank = new RankText();
}

public class StatsManager : MonoSingleton<StatsManager>
{
    static readonly string[] Letters = { "D", "C", "B", "A", "S" };
    public float seconds;
    public int kills, stylePoints, restarts;
    // Thresholds from D upward: more kills and style, less time.
    public int[] timeRanks = { 120, 90, 60, 30 }, killRanks = { 1, 2, 3, 3 }, styleRanks = { 100, 200, 350, 500 };
    public bool infoSent;
    public FinalRank fr = new FinalRank();

    private void Update()
    {
        NewMovement nm = NewMovement.Instance;
        if (nm != null && nm.activated && !infoSent) seconds += Time.deltaTime;
    }

    public void Kill()
    {
        kills++;
        stylePoints += 100;
        foreach (EnemyIdentifier eid in FindObjectsOfType<EnemyIdentifier>()) if (!eid.dead) return;
        SendInfo();
    }

    // The level is done once every enemy is dead: the results screen's rank texts are filled.
    public void SendInfo()
    {
        if (infoSent) return;
        infoSent = true;
        int t = Rank(timeRanks, seconds, true), k = Rank(killRanks, kills, false), s = Rank(styleRanks, stylePoints, false);
        fr.timeRank.text = Letters[t];
        fr.killsRank.text = Letters[k];
        fr.styleRank.text = Letters[s];
        int total = Mathf.Max(0, t + k + s - restarts);
        fr.totalRank.text = total == 12 ? "P" : Letters[Mathf.Min(4, Mathf.RoundToInt(total / 3f))];
        ChallengeManager challenge = ChallengeManager.Instance;
        if (challenge != null && !challenge.challengeFailed) challenge.challengeDone = true;
    }

    private static int Rank(int[] thresholds, float value, bool lower)
    {
        int i = 0;
        while (i < thresholds.Length && (lower ? value <= thresholds[i] : value >= thresholds[i])) i++;
        return Mathf.Min(i, 4);
    }
}

// The level's challenge: finish without taking damage.
public class ChallengeManager : MonoSingleton<ChallengeManager>
{
    public bool challengeDone, challengeFailed;
}

public class OptionsManager : MonoSingleton<OptionsManager>
{
    public bool paused, mainMenu;

    private void Update()
    {
        PlayerInput input = InputManager.Instance != null ? InputManager.Instance.InputSource : null;
        if (input == null) return;
        if (!input.Pause.WasPerformedThisFrame || mainMenu) return;
        if (paused) UnPause();
        else Pause();
    }

    public void Pause()
    {
        paused = true;
        Time.timeScale = 0f;
    }

    public void UnPause()
    {
        paused = false;
        TimeController tc = TimeController.Instance;
        Time.timeScale = tc == null ? 1f : tc.currentStop > 0f ? 0f : tc.timeScale;
    }
}
