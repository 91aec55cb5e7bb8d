// Stand-in for uGUI's event-system classes (UnityEngine.EventSystems, UnityEngine.InputSystem.UI): the input
// wrapper the UI reads (patched by name through Harmony) and the selection holder.
using System.Runtime.CompilerServices;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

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
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        void OnEnable() { current = this; }
        void OnDisable() { if (current == this) current = null; }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule
    {
    }
}
