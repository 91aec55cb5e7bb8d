// Stand-in for Unity's uGUI (UnityEngine.UI) and meshes: a Graphic keeps its colour, a Text its string, a Mesh its bounds;
// a Selectable moves the selection to its nearest neighbour the way asked, a Button fires onClick on Submit.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    // Automatic navigation: a move selects the enabled selectable lying that way with the best score, the distance
    // along the way over the squared distance.
    public class Selectable : UIBehaviour, IMoveHandler
    {
        static readonly List<Selectable> s_Enabled = new List<Selectable>();
        public bool interactable = true;

        void OnEnable() { s_Enabled.Add(this); }
        void OnDisable() { s_Enabled.Remove(this); }

        public void Select() { EventSystem.current.SetSelectedGameObject(gameObject); }

        public Selectable FindSelectable(Vector3 dir)
        {
            Selectable best = null;
            float bestScore = 0f;
            foreach (Selectable s in s_Enabled)
            {
                Vector3 to = s.transform.position - transform.position;
                float along = Vector3.Dot(dir, to);
                if (s == this || !s.interactable || along <= 0f) continue;
                float score = along / to.sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = s; }
            }
            return best;
        }

        public virtual void OnMove(AxisEventData eventData)
        {
            Vector3 dir = eventData.moveDir == MoveDirection.Up ? Vector3.up : eventData.moveDir == MoveDirection.Down ? Vector3.down
                : eventData.moveDir == MoveDirection.Left ? Vector3.left : Vector3.right;
            Selectable next = FindSelectable(dir);
            if (next != null) next.Select();
        }
    }

    public class Button : Selectable, ISubmitHandler
    {
        public UnityEvent onClick = new UnityEvent();

        public void OnSubmit(BaseEventData eventData)
        {
            if (interactable) onClick.Invoke();
        }
    }
}
