// Stand-in for Unity's MonoBehaviour (UnityEngine): messages found by reflection, coroutines, Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_EnableCalled;
        internal Messages m_Msgs;
        internal int m_Order;

        public MonoBehaviour() { m_Msgs = Messages.For(GetType()); m_Order = m_Msgs.Order; }


        internal void Send(Msg m)
        {
            MethodInfo mi = m_Msgs.Methods[(int)m];
            if (mi == null) return;
            try
            {
                object r = mi.Invoke(this, null);
                if (r is IEnumerator e && m == Msg.Start) StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, this); }
        }
        internal bool Has(Msg m) => m_Msgs.Methods[(int)m] != null;

        internal void CallByName(string name, object arg)
        {
            MethodInfo mi = Messages.FindMethod(GetType(), name, arg != null);
            // A method name with no matching parameterless method is skipped without any message
            // here, whereas Unity logs an error saying that the method couldn't be called.
            if (mi == null) return;
            try { mi.Invoke(this, mi.GetParameters().Length == 1 ? new[] { arg } : null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, this); }
        }

        // The object became active in the hierarchy (or the behaviour was added to an active object).
        internal void Activate()
        {
            if (m_Destroyed) return;
            if (!m_Awoken) { m_Awoken = true; Send(Msg.Awake); }
            if (enabled && !m_EnableCalled && !m_Destroyed && gameObject.activeInHierarchy) { m_EnableCalled = true; Send(Msg.OnEnable); }
        }
        internal void Deactivate()
        {
            Coroutines.StopAll(this);
            if (m_EnableCalled) { m_EnableCalled = false; Send(Msg.OnDisable); }
        }
        internal void EnabledChanged(bool value)
        {
            if (value) Activate();
            else if (m_EnableCalled) { m_EnableCalled = false; Send(Msg.OnDisable); }
        }
        internal void Teardown(bool single)
        {
            if (m_EnableCalled) { m_EnableCalled = false; Send(Msg.OnDisable); }
            if (m_Awoken) Send(Msg.OnDestroy);
            Coroutines.StopAll(this);
            Invokes.Cancel(this, null);
            Behaviours.Unregister(this);
        }

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_Done = true; }
        public void StopAllCoroutines() => Coroutines.StopAll(this);

        // ---- Invoke ----
        public void Invoke(string methodName, float time) => Invokes.Add(this, methodName, time);
        public void CancelInvoke() => Invokes.Cancel(this, null);
        public void CancelInvoke(string methodName) => Invokes.Cancel(this, methodName);
        public bool IsInvoking(string methodName) => Invokes.IsInvoking(this, methodName);
    }

    internal enum Msg { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit, Count }

    // Per-type message methods (public or private, searched up the class hierarchy) and execution order.
    internal sealed class Messages
    {
        static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();
        internal readonly MethodInfo[] Methods = new MethodInfo[(int)Msg.Count];
        internal int Order;

        internal static Messages For(Type t)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(t, out Messages m)) return m;
                m = new Messages();
                for (int i = 0; i < (int)Msg.Count; i++)
                {
                    MethodInfo mi = FindMethod(t, ((Msg)i).ToString(), false);
                    m.Methods[i] = mi;
                }
                for (Type b = t; b != null; b = b.BaseType)
                {
                    object[] a = b.GetCustomAttributes(typeof(DefaultExecutionOrder), false);
                    if (a.Length > 0) { m.Order = ((DefaultExecutionOrder)a[0]).order; break; }
                }
                s_Cache[t] = m;
                return m;
            }
        }

        internal static MethodInfo FindMethod(Type t, string name, bool oneArg)
        {
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type b = t; b != null && b != typeof(MonoBehaviour); b = b.BaseType)
                foreach (MethodInfo mi in b.GetMethods(F))
                    if (mi.Name == name && !mi.IsGenericMethodDefinition)
                    {
                        int n = mi.GetParameters().Length;
                        if (n == 0 || (oneArg && n == 1)) return mi;
                    }
            return null;
        }
    }

    // Every live MonoBehaviour, kept in execution order ([DefaultExecutionOrder], then creation).
    internal static class Behaviours
    {
        static readonly List<MonoBehaviour> s_List = new List<MonoBehaviour>();
        static MonoBehaviour[] s_Snapshot = new MonoBehaviour[0];
        static bool s_Dirty;

        static int Compare(MonoBehaviour a, MonoBehaviour b) => a.m_Order != b.m_Order ? a.m_Order.CompareTo(b.m_Order) : a.m_InstanceID.CompareTo(b.m_InstanceID);
        internal static void Register(MonoBehaviour mb)
        {
            int lo = 0, hi = s_List.Count;
            while (lo < hi) { int mid = (lo + hi) / 2; if (Compare(s_List[mid], mb) < 0) lo = mid + 1; else hi = mid; }
            s_List.Insert(lo, mb);
            s_Dirty = true;
        }
        internal static void Unregister(MonoBehaviour mb) { if (s_List.Remove(mb)) s_Dirty = true; }
        internal static MonoBehaviour[] All
        {
            get { if (s_Dirty) { s_Snapshot = s_List.ToArray(); s_Dirty = false; } return s_Snapshot; }
        }
        internal static void Clear() { s_List.Clear(); s_Dirty = true; }

        // Calls one message on every enabled behaviour of an active object; Update-like phases run Start first.
        internal static void Run(Msg m)
        {
            MonoBehaviour[] all = All;
            if (m != Msg.LateUpdate)
                foreach (MonoBehaviour mb in all)
                    if (!mb.m_Started && mb.m_EnableCalled && !mb.m_Destroyed) { mb.m_Started = true; mb.Send(Msg.Start); }
            foreach (MonoBehaviour mb in all)
                if (mb.m_Started && mb.m_EnableCalled && !mb.m_Destroyed && mb.Has(m)) mb.Send(m);
        }
        internal static List<MonoBehaviour> WithOnGUI()
        {
            var r = new List<MonoBehaviour>();
            foreach (MonoBehaviour mb in All) if (mb.m_EnableCalled && !mb.m_Destroyed && mb.Has(Msg.OnGUI)) r.Add(mb);
            return r;
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal int m_StepFrame;
        internal bool m_Done;
        internal Coroutine() { }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    internal enum Resume { Frame, EndOfFrame, FixedUpdate }

    internal static class Coroutines
    {
        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static void Clear() => s_Running.Clear();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator e)
        {
            var c = new Coroutine { m_Owner = owner };
            c.m_Stack.Push(e);
            Step(c);
            if (!c.m_Done) s_Running.Add(c);
            return c;
        }
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Running) if (c.m_Owner == (object)owner) c.m_Done = true;
        }

        // Advances the coroutine until it yields something to wait on, or ends.
        static void Step(Coroutine c)
        {
            c.m_StepFrame = Time.frameCount;
            while (!c.m_Done)
            {
                IEnumerator top = c.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex, c.m_Owner); c.m_Done = true; return; }
                if (!more)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { c.m_Done = true; return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { c.m_Stack.Push(nested); continue; }
                c.m_Wait = y;
                return;
            }
        }

        static bool Ready(Coroutine c, Resume phase)
        {
            object w = c.m_Wait;
            if (w is WaitForEndOfFrame) return phase == Resume.EndOfFrame;
            if (w is WaitForFixedUpdate) return phase == Resume.FixedUpdate;
            if (phase != Resume.Frame || c.m_StepFrame >= Time.frameCount) return false;
            if (w == null) return true;
            if (w is Coroutine other) return other.m_Done;
            if (w is CustomYieldInstruction cy) return !cy.keepWaiting;
            if (w is AsyncOperation op) return op.isDone;
            return true;
        }

        internal static void Run(Resume phase)
        {
            if (s_Running.Count == 0) return;
            foreach (Coroutine c in s_Running.ToArray())
            {
                if (c.m_Done) continue;
                if (!c.m_Owner || !c.m_Owner.gameObject.activeInHierarchy) { c.m_Done = true; continue; }
                if (Ready(c, phase)) Step(c);
            }
            s_Running.RemoveAll(c => c.m_Done);
        }
    }

    internal static class Invokes
    {
        sealed class Entry { public MonoBehaviour Owner; public string Name; public double At; }
        static readonly List<Entry> s_List = new List<Entry>();

        internal static void Clear() => s_List.Clear();
        internal static void Add(MonoBehaviour owner, string name, float delay)
            => s_List.Add(new Entry { Owner = owner, Name = name, At = Time.timeAsDouble + delay });
        internal static void Cancel(MonoBehaviour owner, string name) => s_List.RemoveAll(e => e.Owner == (object)owner && (name == null || e.Name == name));
        internal static bool IsInvoking(MonoBehaviour owner, string name) => s_List.Exists(e => e.Owner == (object)owner && e.Name == name);

        internal static void Run()
        {
            if (s_List.Count == 0) return;
            double now = Time.timeAsDouble;
            foreach (Entry e in s_List.ToArray())
            {
                if (!s_List.Contains(e)) continue;
                if (!e.Owner) { s_List.Remove(e); continue; }
                if (e.At > now) continue;
                s_List.Remove(e);
                e.Owner.CallByName(e.Name, null);
            }
        }
    }
}
