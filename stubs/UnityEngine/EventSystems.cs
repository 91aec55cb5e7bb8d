// Stand-in for uGUI's event-system classes (UnityEngine.EventSystems, UnityEngine.InputSystem.UI): the input wrapper
// the UI reads (patched by name through Harmony), the selection holder and the standalone module that moves, submits
// and cancels.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public enum MoveDirection { Left, Up, Right, Down, None }

    public class BaseEventData { }

    public class AxisEventData : BaseEventData
    {
        public MoveDirection moveDir;
    }

    public interface IMoveHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler { void OnCancel(BaseEventData eventData); }

    public class BaseInput : UIBehaviour
    {
        public virtual Vector2 mousePosition => Input.mousePosition;
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual float GetAxisRaw(string axisName) => Input.GetAxisRaw(axisName);
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual bool GetButtonDown(string buttonName) => Input.GetButtonDown(buttonName);
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        BaseInput _input;

        public BaseInput input
        {
            get
            {
                if (_input == null) _input = GetComponent<BaseInput>();
                if (_input == null) _input = gameObject.AddComponent<BaseInput>();
                return _input;
            }
        }

        protected EventSystem eventSystem => GetComponent<EventSystem>();
    }

    // Reads its BaseInput as uGUI's does: the Horizontal and Vertical axes move the selection on the frame they leave
    // rest or turn (no repeat while held), Submit and Cancel go to the selected object's handlers.
    public class StandaloneInputModule : BaseInputModule
    {
        Vector2 _lastMove;

        public void Process()
        {
            Vector2 move = new Vector2(input.GetAxisRaw("Horizontal"), input.GetAxisRaw("Vertical"));
            if (move != Vector2.zero && Vector2.Dot(move, _lastMove) <= 0f)
            {
                MoveDirection dir = Mathf.Abs(move.x) > Mathf.Abs(move.y) ? (move.x > 0f ? MoveDirection.Right : MoveDirection.Left)
                    : move.y > 0f ? MoveDirection.Up : MoveDirection.Down;
                Execute<IMoveHandler>(h => h.OnMove(new AxisEventData { moveDir = dir }));
            }
            _lastMove = move;
            if (input.GetButtonDown("Submit")) Execute<ISubmitHandler>(h => h.OnSubmit(new BaseEventData()));
            if (input.GetButtonDown("Cancel")) Execute<ICancelHandler>(h => h.OnCancel(new BaseEventData()));
        }

        void Execute<T>(Action<T> send)
        {
            GameObject selected = eventSystem.currentSelectedGameObject;
            if (selected == null) return;
            foreach (Component c in selected.GetComponents<Component>())
                if (c is T handler && (!(c is Behaviour b) || b.isActiveAndEnabled)) send(handler);
        }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject firstSelectedGameObject;
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        void OnEnable() { current = this; }
        void OnDisable() { if (current == this) current = null; }
        void Start() { SetSelectedGameObject(firstSelectedGameObject); }

        // Each frame the current event system's input module reads its input and sends the events.
        void Update()
        {
            StandaloneInputModule module = GetComponent<StandaloneInputModule>();
            if (current == this && module != null) module.Process();
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule
    {
    }
}
