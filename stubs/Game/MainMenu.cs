// Stand-in for the game's main-menu pages (Assembly-CSharp): opening a page hides the page it was opened from and
// selects the new page's first button; Back (its button, or Cancel on a button carrying MenuBack) undoes that.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MenuPage : MonoBehaviour
{
    public GameObject from;

    public void Open() { Show(gameObject, from); }
    public void Back() { Show(from, gameObject); }

    static void Show(GameObject page, GameObject hide)
    {
        hide.SetActive(false);
        page.SetActive(true);
        page.GetComponentInChildren<Selectable>().Select();
    }
}

public class MenuBack : MonoBehaviour, ICancelHandler
{
    public void OnCancel(BaseEventData eventData) { GetComponentInParent<MenuPage>().Back(); }
}
