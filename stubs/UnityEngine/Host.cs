// Stand-in for the engine's player loop and its services (UnityEngine.Time, Input, Screen, Application, Debug),
// plus EngineHost: the host-only handle (not part of Unity) that drives frames, presses keys, clicks buttons,
// selects controls, types into input fields and lists the root GameObjects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class EngineHost
    {
        private static readonly List<GameObject> all = new List<GameObject>();
        private static readonly List<Transform> roots = new List<Transform>();
        private static readonly List<Object> pending = new List<Object>();
        private static readonly Dictionary<(System.Type, string), MethodInfo> messages = new Dictionary<(System.Type, string), MethodInfo>();

        /// <summary>True when the process runs as a dedicated server without UI (Application.isBatchMode); the host sets it.</summary>
        public static bool Headless { get; set; }

        /// <summary>The root GameObjects in order, without destroyed ones.</summary>
        public static IReadOnlyList<GameObject> Roots => roots.Where(t => !t.m_Destroyed).Select(t => t.gameObject).ToList();

        /// <summary>Runs one frame: Start (once) then Update on enabled behaviours of active GameObjects.</summary>
        public static void Frame(float deltaSeconds = 1f / 60f)
        {
            Time.Advance(deltaSeconds);
            Input.BeginFrame();
            var behaviours = AllObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.components.ToArray()).OfType<Behaviour>().Where(b => b.m_Awoken).ToList();
            foreach (Behaviour b in behaviours) if (!b.m_Started && b.isActiveAndEnabled) { b.m_Started = true; Send(b, "Start"); }
            foreach (Behaviour b in behaviours) if (b.m_Started && b.isActiveAndEnabled) Send(b, "Update");
            Input.EndFrame();
            Flush();
        }

        /// <summary>Makes these keys down (GetKeyDown and GetKey true) during the next frame.</summary>
        public static void Press(params KeyCode[] keys) => Input.Queue(keys);

        /// <summary>Clicks a button the way a pointer would (its click handlers run); false when it is inactive or not interactable.</summary>
        public static bool Click(Button button)
        {
            if (!button || !button.IsActive() || !button.IsInteractable()) return false;
            ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            Flush();
            return true;
        }

        /// <summary>Sets EventSystem.current's selected GameObject (creating an EventSystem if none exists).</summary>
        public static void Select(GameObject target)
        {
            if (EventSystem.current == null) new GameObject("EventSystem", typeof(EventSystem));
            EventSystem.current.SetSelectedGameObject(target);
            Flush();
        }

        /// <summary>Types text into an input field (raising onValueChanged); with submit, raises onSubmit then onEndEdit.</summary>
        public static bool Type(TMP_InputField field, string text, bool submit)
        {
            if (!field || !field.IsActive() || !field.IsInteractable()) return false;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(field.gameObject);
            if (!field.isFocused) field.ActivateInputField();
            field.text = text;
            if (submit) { field.onSubmit.Invoke(field.text); field.DeactivateInputField(); }
            Flush();
            return true;
        }

        /// <summary>Set by Application.Quit: the game asked to exit (the host decides what to do).</summary>
        public static bool QuitRequested { get; internal set; }

        internal static IEnumerable<GameObject> AllObjects() => all.Where(g => !g.m_Destroyed).ToArray();
        internal static void Register(GameObject go) { all.Add(go); roots.Add(go.m_Transform); }
        internal static int RootIndex(Transform t) => roots.IndexOf(t);
        internal static void SetRootIndex(Transform t, int index) { roots.Remove(t); roots.Insert(Math.Max(0, Math.Min(index, roots.Count)), t); }
        internal static void RemoveRoot(Transform t) => roots.Remove(t);
        internal static void AddRoot(Transform t) => roots.Add(t);

        internal static void Send(Component c, string message)
        {
            System.Type type = c.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (System.Type t = type; method == null && t != null && t != typeof(Component); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Wake(Component c)
        {
            if (c.m_Destroyed) return;
            if (!c.m_Awoken) { c.m_Awoken = true; Send(c, "Awake"); }
            if (c is Behaviour b && b.enabled && !c.m_Destroyed && c.gameObject.activeInHierarchy) Send(c, "OnEnable");
        }

        private static List<GameObject> Tree(GameObject go)
        {
            var list = new List<GameObject> { go };
            for (int i = 0; i < list.Count; i++) foreach (Transform child in list[i].m_Transform.m_Children) list.Add(child.gameObject);
            return list;
        }

        internal static List<(GameObject, bool)> ActiveStates(GameObject go) => Tree(go).Select(g => (g, g.activeInHierarchy)).ToList();

        internal static void ActiveChanged(List<(GameObject, bool)> before)
        {
            foreach ((GameObject go, bool was) in before)
            {
                bool now = go.activeInHierarchy;
                if (was == now || go.m_Destroyed) continue;
                foreach (Component c in go.components.ToArray())
                {
                    if (now) Wake(c);
                    else if (c is Behaviour b && b.m_Awoken && b.enabled) Send(c, "OnDisable");
                }
            }
        }

        /// <summary>
        /// Unity delays Destroy until after the current frame's update and only then sends
        /// OnDisable and OnDestroy. This stub marks the object and its whole tree destroyed and
        /// sends those messages at once. Only the removal from the object lists waits for Flush.
        /// </summary>
        internal static void DestroyObject(Object obj, bool immediate)
        {
            if (obj is null || obj.m_Destroyed) return;
            if (obj is Transform) { Debug.LogError("Can't destroy Transform component of '" + obj.name + "'."); return; }
            if (obj is GameObject go)
            {
                List<GameObject> tree = Tree(go);
                var active = tree.ToDictionary(g => g, g => g.activeInHierarchy);
                foreach (GameObject g in tree) foreach (Component c in g.components.ToArray()) Retire(c, active[g]);
                foreach (GameObject g in tree) g.m_Destroyed = true;
            }
            else if (obj is Component c) Retire(c, c.gameObject.activeInHierarchy);
            else obj.m_Destroyed = true;
            if (immediate) Detach(obj); else pending.Add(obj);
        }

        private static void Retire(Component c, bool active)
        {
            if (c.m_Destroyed) return;
            if (c is Behaviour b && active && b.m_Awoken && b.enabled) Send(c, "OnDisable");
            if (c.m_Awoken) Send(c, "OnDestroy");
            c.m_Destroyed = true;
        }

        private static void Detach(Object obj)
        {
            if (obj is GameObject go)
            {
                Transform t = go.m_Transform;
                if (t.m_Parent is not null) t.m_Parent.m_Children.Remove(t); else roots.Remove(t);
                foreach (GameObject g in Tree(go)) all.Remove(g);
            }
            else if (obj is Component c) c.gameObject?.components.Remove(c);
        }

        internal static void Flush()
        {
            Object[] due = pending.ToArray();
            pending.Clear();
            foreach (Object obj in due) Detach(obj);
        }

        private sealed class SameReference : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        /// <summary>Instantiate: copies the GameObject of original with its components (fields copied, references into
        /// the copied tree pointed at the copies) and children, then wakes the active ones.</summary>
        internal static Object Clone(Object original, Transform parent)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>(new SameReference());
            var made = new List<Component>();
            GameObject CloneTree(GameObject src, Transform into)
            {
                var dst = new GameObject(true) { name = src.name, layer = src.layer, m_ActiveSelf = src.activeSelf };
                foreach (Component c in src.components.Where(c => !c.m_Destroyed))
                {
                    var copy = (Component)c.ShallowCopy();
                    copy.NewId();
                    copy.m_GameObject = dst;
                    copy.m_Awoken = copy.m_Started = false;
                    if (copy is Transform t) { t.m_Children = new List<Transform>(); t.m_Parent = into; dst.m_Transform = t; }
                    dst.components.Add(copy);
                    made.Add(copy);
                    map[c] = copy;
                }
                map[src] = dst;
                all.Add(dst);
                if (into is null) roots.Add(dst.m_Transform); else into.m_Children.Add(dst.m_Transform);
                foreach (Transform child in src.m_Transform.m_Children.Where(t => !t.m_Destroyed).ToArray()) CloneTree(child.gameObject, dst.m_Transform);
                return dst;
            }
            GameObject clone = CloneTree(source, parent);
            clone.name = source.name + "(Clone)";
            foreach (Component c in made) Remap(c, map);
            foreach (GameObject g in Tree(clone)) if (g.activeInHierarchy) foreach (Component c in g.components.ToArray()) Wake(c);
            return (Object)map[original];
        }

        private static void Remap(Component c, Dictionary<object, object> map)
        {
            for (System.Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.DeclaringType == typeof(Component) || f.DeclaringType == typeof(Transform)) continue;
                    object value = f.GetValue(c);
                    if (value is Object o && map.TryGetValue(o, out object mapped)) f.SetValue(c, mapped);
                    else if (value is UnityEventBase e) f.SetValue(c, e.CloneForInstantiate(map));
                }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        /// <summary>
        /// Time moves only by the delta the host passes to Frame, and time always equals
        /// unscaledTime because there is no timeScale. In Unity, both follow the real clock and
        /// time is scaled.
        /// </summary>
        internal static void Advance(float dt) { frameCount++; deltaTime = dt; time += dt; unscaledTime += dt; }
    }

    /// <summary>Keys the host pressed are down (GetKey and GetKeyDown) during the next frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> queued = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        internal static void Queue(KeyCode[] keys) => queued.UnionWith(keys);
        internal static void BeginFrame() { down.Clear(); down.UnionWith(queued); queued.Clear(); }
        internal static void EndFrame() => down.Clear();
        /// <summary>
        /// A queued key is down for one frame only, so GetKey behaves exactly like GetKeyDown. In
        /// Unity, GetKey stays true for as long as the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool anyKeyDown => down.Count > 0;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 here, unlike Unity, which reports the actual screen or
        /// window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        /// <summary>
        /// This is a fixed string here, whereas Unity returns the version of the built player.
        /// </summary>
        public static string version => "0.221.4";
        public static bool isBatchMode => EngineHost.Headless;
        /// <summary>
        /// Quit only sets a flag for the host here, while a Unity player actually exits.
        /// </summary>
        public static void Quit() => EngineHost.QuitRequested = true;
    }

    /// <summary>The engine's log, written to standard error.</summary>
    public static class Debug
    {
        /// <summary>
        /// Messages go to standard error here, unlike Unity, which writes them to its own log.
        /// </summary>
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Exception] " + exception);
    }
}
