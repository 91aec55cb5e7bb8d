// Stand-in-only scene builder for the game stand-in (Assembly-CSharp): builds "Main Menu", "Level 0-1" and "Level 0-2" in code; the host sets EngineLoop.SceneBuilder = GameScenes.Build.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class GameScenes
{
    // Per level: player spawn, Filth positions, Stray positions, crate, door, checkpoint trigger (or none).
    static readonly object[][] Levels =
    {
        new object[] { "Level 0-1", new Vector3(0f, 1f, 0f), new[] { new Vector3(0f, 1f, 6f) }, new[] { new Vector3(6f, 1f, 22f) },
            new Vector3(-4f, 0.75f, 8f), new Vector3(0f, 2.5f, 34f), null },
        new object[] { "Level 0-2", new Vector3(0f, 1f, 0f), new[] { new Vector3(3f, 1f, 10f) }, new[] { new Vector3(-8f, 1f, 18f), new Vector3(8f, 1f, 26f) },
            new Vector3(4f, 0.75f, 5f), new Vector3(0f, 2.5f, 40f), new Vector3(-12f, 1.5f, 30f) },
    };

    public static void Build(string sceneName)
    {
        // The first scene of a boot (frame 0) starts from a fresh in-memory save and preferences.
        if (Time.frameCount == 0)
        {
            GameProgressSaver.NewSave();
            PrefsManager.DefaultPrefs();
        }
        SceneHelper.Loaded(sceneName);
        new GameObject("PrefsManager").AddComponent<PrefsManager>();
        new GameObject("InputManager").AddComponent<InputManager>();
        new GameObject("TimeController").AddComponent<TimeController>();
        OptionsManager options = new GameObject("OptionsManager").AddComponent<OptionsManager>();
        if (sceneName == "Main Menu")
        {
            options.mainMenu = true;
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            BuildMenu();
            return;
        }
        object[] level = System.Array.Find(Levels, l => (string)l[0] == sceneName);
        if (level == null)
        {
            Debug.LogError("Scene '" + sceneName + "' couldn't be loaded: the game stand-in has no such scene.");
            return;
        }
        new GameObject("StatsManager").AddComponent<StatsManager>();
        new GameObject("ChallengeManager").AddComponent<ChallengeManager>();
        Box("Floor", null, new Vector3(0f, -0.5f, 0f), new Vector3(120f, 1f, 120f), LayerMaskDefaults.EnvironmentLayer);
        BuildPlayer((Vector3)level[1]);
        foreach (Vector3 p in (Vector3[])level[2]) BuildEnemy(EnemyType.Filth, p, 3f);
        foreach (Vector3 p in (Vector3[])level[3]) BuildEnemy(EnemyType.Stray, p, 4f).gameObject.AddComponent<RangedEnemy>();
        Box("Crate", null, (Vector3)level[4], Vector3.one * 1.5f, LayerMaskDefaults.EnvironmentLayer).AddComponent<Breakable>();
        Box("Door", null, (Vector3)level[5], new Vector3(6f, 5f, 0.5f), LayerMaskDefaults.EnvironmentLayer).AddComponent<Door>();
        if (level[6] is Vector3 checkpoint)
        {
            GameObject volume = Box("CheckPoint", null, checkpoint, new Vector3(4f, 3f, 1f), 0);
            volume.GetComponent<BoxCollider>().isTrigger = true;
            volume.AddComponent<CheckPoint>();
        }
    }

    static GameObject Child(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    static GameObject Box(string name, Transform parent, Vector3 position, Vector3 size, int layer)
    {
        GameObject go = Child(name, parent, position);
        go.layer = layer;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    // Canvas > Main (Level 0-1, Level 0-2, Options), Options (Back), buttons one under the other; an EventSystem with
    // the standalone input module starts on the first button.
    static void BuildMenu()
    {
        Transform canvas = new GameObject("Canvas").AddComponent<Canvas>().transform;
        GameObject main = Child("Main", canvas, Vector3.zero);
        MenuPage options = Child("Options", canvas, Vector3.zero).AddComponent<MenuPage>();
        options.from = main;
        options.gameObject.SetActive(false);
        Button first = MenuButton(main, "Level 0-1", () => SceneHelper.LoadScene("Level 0-1"));
        MenuButton(main, "Level 0-2", () => SceneHelper.LoadScene("Level 0-2"));
        MenuButton(main, "Options", options.Open);
        MenuButton(options.gameObject, "Back", options.Back).gameObject.AddComponent<MenuBack>();
        GameObject events = new GameObject("EventSystem");
        events.AddComponent<EventSystem>().firstSelectedGameObject = first.gameObject;
        events.AddComponent<StandaloneInputModule>();
    }

    static Button MenuButton(GameObject page, string text, UnityAction onClick)
    {
        Button button = Child(text, page.transform, new Vector3(0f, -40f * page.transform.childCount, 0f)).AddComponent<Button>();
        button.onClick.AddListener(onClick);
        return button;
    }

    // Player (Rigidbody, capsule, NewMovement) > GroundCheck, Main Camera (CameraController) > HUD Camera, Virtual Camera, Guns, Punch.
    static void BuildPlayer(Vector3 spawn)
    {
        GameObject player = Child("Player", null, spawn);
        player.layer = LayerMaskDefaults.PlayerLayer;
        player.tag = "Player";
        Rigidbody rb = player.AddComponent<Rigidbody>();
        rb.freezeRotation = true;
        CapsuleCollider capsule = player.AddComponent<CapsuleCollider>();
        capsule.height = 2f;
        capsule.radius = 0.5f;
        GroundCheck gc = Child("GroundCheck", player.transform, new Vector3(0f, -1f, 0f)).AddComponent<GroundCheck>();
        NewMovement nm = player.AddComponent<NewMovement>();
        nm.rb = rb;
        nm.playerCollider = capsule;
        nm.gc = gc;
        Child("HUD", player.transform, Vector3.zero).AddComponent<HudController>();

        GameObject cam = Child("Main Camera", player.transform, new Vector3(0f, 0.8f, 0f));
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
        Child("HUD Camera", cam.transform, Vector3.zero).AddComponent<Camera>().depth = 1f;
        Child("Virtual Camera", cam.transform, Vector3.zero).AddComponent<Camera>().depth = 2f;
        cam.AddComponent<CameraController>().player = player;

        GameObject guns = Child("Guns", cam.transform, Vector3.zero);
        GunControl gunc = guns.AddComponent<GunControl>();
        guns.AddComponent<GunSetter>().gunc = gunc;
        Child("Punch", cam.transform, Vector3.zero).AddComponent<FistControl>();
    }

    static EnemyIdentifier BuildEnemy(EnemyType type, Vector3 position, float health)
    {
        GameObject root = Child(type.ToString(), null, position);
        EnemyIdentifier eid = root.AddComponent<EnemyIdentifier>();
        eid.enemyType = type;
        eid.health = health;
        GameObject body = Box("Body", root.transform, Vector3.zero, new Vector3(1f, 2f, 1f), LayerMaskDefaults.EnemyLayer);
        GameObject head = Child("Head", root.transform, new Vector3(0f, 1.3f, 0f));
        head.layer = LayerMaskDefaults.EnemyLayer;
        head.AddComponent<SphereCollider>().radius = 0.4f;
        eid.weakPoint = head;
        eid.limbs = new[] { body.AddComponent<EnemyIdentifierIdentifier>(), head.AddComponent<EnemyIdentifierIdentifier>() };
        foreach (EnemyIdentifierIdentifier limb in eid.limbs) limb.eid = eid;
        return eid;
    }
}
