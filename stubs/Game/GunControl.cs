// Stand-in for the game's weapon slots (Assembly-CSharp): GunControl switches slots and variations, GunSetter builds them from owned gear and the forced loadout.
using System.Collections.Generic;
using UnityEngine;

// Per weapon: 0 = if owned and enabled, 1 = force on, 2 = force off.
public class VariantSetting
{
    public int blueVariant, redVariant, greenVariant;
}

public class ForcedLoadout
{
    public VariantSetting revolver = new VariantSetting(), altRevolver = new VariantSetting(),
        shotgun = new VariantSetting(), altShotgun = new VariantSetting(),
        nailgun = new VariantSetting(), altNailgun = new VariantSetting(),
        railcannon = new VariantSetting(), rocketLauncher = new VariantSetting(), arm = new VariantSetting();
}

// currentSlotIndex is the 1-based slot number; SwitchWeapon takes the 0-based index into slots.
public class GunControl : MonoSingleton<GunControl>
{
    public List<List<GameObject>> slots = new List<List<GameObject>>();
    public Dictionary<int, int> retainedVariations = new Dictionary<int, int>();
    public bool variationMemory;
    public int currentSlotIndex;
    public int currentVariationIndex;
    public GameObject currentWeapon;
    private int lastSlotIndex;

    public void SwitchWeapon(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= slots.Count || slots[slotIndex].Count == 0) return;
        List<GameObject> slot = slots[slotIndex];
        int variation;
        if (slotIndex + 1 == currentSlotIndex) variation = (currentVariationIndex + 1) % slot.Count;
        else if (!variationMemory || !retainedVariations.TryGetValue(slotIndex, out variation) || variation >= slot.Count) variation = 0;
        Equip(slotIndex, variation);
    }

    public void Equip(int slotIndex, int variation)
    {
        if (currentSlotIndex > 0) { retainedVariations[currentSlotIndex - 1] = currentVariationIndex; lastSlotIndex = currentSlotIndex; }
        foreach (List<GameObject> s in slots) foreach (GameObject g in s) g.SetActive(false);
        currentSlotIndex = slotIndex + 1;
        currentVariationIndex = variation;
        currentWeapon = slots[slotIndex][variation];
        currentWeapon.SetActive(true);
    }

    private void Update()
    {
        PlayerInput input = InputManager.Instance != null ? InputManager.Instance.InputSource : null;
        if (input == null || currentSlotIndex == 0) return;
        // A variation index written from outside equips that variation when the slot holds it.
        List<GameObject> current = slots[currentSlotIndex - 1];
        if (currentVariationIndex < current.Count && currentWeapon != current[currentVariationIndex])
            Equip(currentSlotIndex - 1, currentVariationIndex);
        InputActionState[] slotKeys = { input.Slot1, input.Slot2, input.Slot3, input.Slot4, input.Slot5, input.Slot6 };
        for (int i = 0; i < slotKeys.Length; i++) if (slotKeys[i].WasPerformedThisFrame) SwitchWeapon(i);
        InputActionState[] variants = { input.SelectVariant1, input.SelectVariant2, input.SelectVariant3 };
        for (int i = 0; i < variants.Length; i++)
            if (variants[i].WasPerformedThisFrame && currentSlotIndex > 0 && i < slots[currentSlotIndex - 1].Count) Equip(currentSlotIndex - 1, i);
        if (input.NextVariation.WasPerformedThisFrame && currentSlotIndex > 0) SwitchWeapon(currentSlotIndex - 1);
        if (input.LastWeapon.WasPerformedThisFrame && lastSlotIndex > 0) SwitchWeapon(lastSlotIndex - 1);
    }
}

public class GunSetter : MonoSingleton<GunSetter>
{
    // Weapon kind, gear key, loadout field and alt loadout field, one per slot.
    static readonly string[][] Kinds =
    {
        new[] { "Revolver", "rev", "revolver", "altRevolver" },
        new[] { "Shotgun", "sho", "shotgun", "altShotgun" },
        new[] { "Nailgun", "nai", "nailgun", "altNailgun" },
        new[] { "Railcannon", "rai", "railcannon", null },
        new[] { "Rocket Launcher", "rock", "rocketLauncher", null },
    };
    static readonly string[] Colors = { "Blue", "Green", "Red" };

    public ForcedLoadout forcedLoadout;
    public GunControl gunc;

    private void Start() { ResetWeapons(true); }

    public void ResetWeapons(bool firstTime = false)
    {
        PrefsManager prefs = PrefsManager.Instance;
        int keep = gunc.currentSlotIndex;
        foreach (List<GameObject> s in gunc.slots) foreach (GameObject g in s) Destroy(g);
        gunc.slots.Clear();
        gunc.currentSlotIndex = 0;
        gunc.currentWeapon = null;
        foreach (string[] kind in Kinds)
        {
            var slot = new List<GameObject>();
            VariantSetting forced = forcedLoadout == null ? null : (VariantSetting)typeof(ForcedLoadout).GetField(kind[2]).GetValue(forcedLoadout);
            for (int v = 0; v < 3; v++)
            {
                int option = forced == null ? 0 : v == 0 ? forced.blueVariant : v == 1 ? forced.greenVariant : forced.redVariant;
                string key = kind[1] + v;
                bool wanted = option == 1 || option == 0 && GameProgressSaver.CheckGear(key) > 0
                    && (prefs == null || prefs.GetInt("weapon." + key, 1) != 0);
                if (wanted) slot.Add(MakeWeapon(kind[0], Colors[v]));
            }
            gunc.slots.Add(slot);
        }
        int first = gunc.slots.FindIndex(s => s.Count > 0);
        if (keep > 0 && gunc.slots[keep - 1].Count > 0) first = keep - 1;
        if (first >= 0) gunc.Equip(first, 0);
    }

    private GameObject MakeWeapon(string kind, string color)
    {
        var go = new GameObject(kind + " " + color);
        go.transform.SetParent(transform, false);
        go.SetActive(false);
        go.AddComponent<MeshRenderer>();
        if (kind == "Revolver") go.AddComponent<Revolver>();
        else if (kind == "Shotgun") go.AddComponent<Shotgun>();
        return go;
    }
}
