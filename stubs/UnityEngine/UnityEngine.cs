// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.SceneManagement):
// only the members the client's scripts call, with the engine behaviour they rely on, plus the calls a host needs
// to drive it: Engine.Frame, Input.Press, SceneManager.scenes. No rendering, no layout.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using TMPro;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // Clones the whole tree with its components; public fields that point inside the original point at the copies.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = Clone(original, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                // Only public instance fields are copied. Unity also copies private serialized
                // fields and the contents of serialized lists and arrays, which here keep the
                // clone's own initial values.
                foreach (FieldInfo f in pair.Key.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    object v = f.GetValue(pair.Key);
                    if (v is Object o && map.TryGetValue(o, out Object m))
                        v = m;
                    else if (v is Delegate d && d.Target is Object t && map.TryGetValue(t, out m))
                        v = Delegate.CreateDelegate(d.GetType(), m, d.Method);
                    else if (!(v is Object || v is Delegate || v is string || f.FieldType.IsValueType))
                        continue;
                    f.SetValue(pair.Value, v);
                }
            }
            copy.transform.SetParent(parent);
            Engine.AwakeTree(copy);
            return copy;
        }

        static GameObject Clone(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { active = original.active };
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (Component c in original.components.Skip(1))
                map[c] = copy.AddComponent(c.GetType());
            foreach (Transform child in original.transform.children)
                Clone(child.gameObject, map).transform.SetParent(copy.transform);
            return copy;
        }

        // Takes effect at the end of the frame.
        public static void Destroy(Object obj)
        {
            // Only whole GameObjects are accepted here, so a component fails the cast, and
            // OnDestroy is never sent; Unity destroys components too and sends OnDestroy.
            Engine.destroyed.Add((GameObject)obj);
        }

        /// <summary>
        /// A component fails the cast here, whereas Unity accepts one and keeps its GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj)
        {
            ((GameObject)obj).keep = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, keep, gone;
        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !gone && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            // Every object gets a RectTransform here, whereas Unity's new GameObject gets a plain
            // Transform.
            transform = AddComponent<RectTransform>();
            transform.SetParent(null);
        }

        public void SetActive(bool value)
        {
            active = value;
            // Only Awake is sent on activation; Unity also sends OnEnable, and OnDisable on
            // deactivation.
            Engine.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        internal Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition;
        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;
        List<Transform> Siblings => parentTransform != null ? parentTransform.children : Engine.roots;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform parent)
        {
            Siblings.Remove(this);
            parentTransform = parent;
            Siblings.Add(this);
        }

        public void SetSiblingIndex(int index)
        {
            Siblings.Remove(this);
            Siblings.Insert(Math.Min(index, Siblings.Count), this);
        }

        public void SetAsFirstSibling()
        {
            SetSiblingIndex(0);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        /// <summary>
        /// Always the sizeDelta here; in Unity, rect equals sizeDelta only when the anchors meet at
        /// one point.
        /// </summary>
        public Rect rect => new Rect { width = sizeDelta.x, height = sizeDelta.y };
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken, started;

        public static void print(object message)
        {
            Console.Error.WriteLine(message);
        }

        // Calls the method by name after a delay of game time.
        public void Invoke(string methodName, float time)
        {
            // The delay runs on wall-clock time from a stopwatch, whereas Unity's Invoke runs on
            // scaled game time.
            Engine.invokes.Add((Engine.time + time, this, methodName));
        }

        // An exception in a message is logged and the loop goes on, as in Unity.
        internal void Send(string message)
        {
            MethodInfo m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                m?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                print(e.InnerException);
            }
        }
    }

    // The frame loop a host runs: Start once before the first Update, Update while active in the hierarchy,
    // due Invokes, then Destroy and LoadScene at the end of the frame.
    public static class Engine
    {
        internal static readonly List<Transform> roots = new List<Transform>();
        internal static readonly List<GameObject> destroyed = new List<GameObject>();
        internal static readonly List<(double at, MonoBehaviour target, string method)> invokes = new List<(double, MonoBehaviour, string)>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static double time => clock.Elapsed.TotalSeconds;
        internal static bool loading;
        internal static int scene, nextScene = -1;

        public static void Frame()
        {
            foreach (MonoBehaviour b in Active().Where(b => !b.started))
            {
                if (b.gameObject.activeInHierarchy)
                {
                    b.started = true;
                    b.Send("Start");
                }
            }
            foreach (MonoBehaviour b in Active().Where(b => b.started))
            {
                if (b.gameObject.activeInHierarchy)
                    b.Send("Update");
            }
            foreach (var call in invokes.Where(call => call.at <= time).ToList())
            {
                invokes.Remove(call);
                if (!call.target.gameObject.gone)
                    call.target.Send(call.method);
            }
            Input.NextFrame();
            foreach (GameObject go in destroyed)
                Remove(go.transform);
            destroyed.Clear();
            if (nextScene >= 0)
            {
                foreach (Transform root in roots.ToList())
                {
                    if (!root.gameObject.keep)
                        Remove(root);
                }
                scene = nextScene;
                nextScene = -1;
                loading = true;
                SceneManagement.SceneManager.scenes[scene]();
                loading = false;
                foreach (Transform root in roots.ToList())
                    AwakeTree(root.gameObject);
            }
        }

        static List<MonoBehaviour> Active()
        {
            var list = new List<MonoBehaviour>();
            void Walk(Transform t)
            {
                if (!t.gameObject.activeInHierarchy)
                    return;
                list.AddRange(t.gameObject.components.OfType<MonoBehaviour>());
                t.children.ForEach(Walk);
            }
            roots.ToList().ForEach(Walk);
            return list;
        }

        static void Remove(Transform t)
        {
            void Gone(Transform x)
            {
                x.gameObject.gone = true;
                x.children.ForEach(Gone);
            }
            (t.parent != null ? t.parent.children : roots).Remove(t);
            Gone(t);
        }

        // Awake when an object is first active; a scene being built waits until it is whole.
        internal static void AwakeTree(GameObject go)
        {
            if (loading || !go.activeInHierarchy)
                return;
            foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToList())
            {
                if (!b.awoken)
                {
                    b.awoken = true;
                    b.Send("Awake");
                }
            }
            go.transform.children.ToList().ForEach(child => AwakeTree(child.gameObject));
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Rect
    {
        public float width, height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color white => new Color(1, 1, 1);

        public Color(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static int Min(int a, int b)
        {
            return Math.Min(a, b);
        }
    }

    public enum KeyCode { Tab, Return, KeypadEnter }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();

        // Host: the key is down for the next frame and up the frame after.
        public static void Press(KeyCode key)
        {
            down.Add(key);
        }

        internal static void NextFrame()
        {
            up.Clear();
            up.UnionWith(down);
            down.Clear();
        }

        public static bool GetKey(KeyCode key)
        {
            // Same as GetKeyDown here: a key is down for one frame only and cannot be held, unlike
            // Unity, where GetKey stays true while the key is held.
            return down.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return down.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return up.Contains(key);
        }
    }

    // Kept in a JSON file: the PLAYERPREFS setting, else PlayerPrefs.json in the working folder.
    public static class PlayerPrefs
    {
        static readonly string path = Environment.GetEnvironmentVariable("PLAYERPREFS") ?? "PlayerPrefs.json";
        static Dictionary<string, string> prefs;
        static Dictionary<string, string> Prefs => prefs ??= File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue)
        {
            return Prefs.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Prefs[key] = value;
            // The whole file is rewritten on each set, whereas Unity writes to disk on Save or at
            // quit.
            File.WriteAllText(path, JsonSerializer.Serialize(prefs));
        }

        public static int GetInt(string key, int defaultValue)
        {
            return int.TryParse(GetString(key, null), out int value) ? value : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            SetString(key, value.ToString());
        }

        public static void DeleteAll()
        {
            Prefs.Clear();
            File.WriteAllText(path, "{}");
        }
    }

    public class CanvasGroup : Component
    {
        public bool interactable = true, blocksRaycasts = true;
    }

    // No animation: the parameters are only kept.
    public class Animator : Component
    {
        public readonly Dictionary<string, bool> parameters = new Dictionary<string, bool>();

        public void SetBool(string name, bool value)
        {
            parameters[name] = value;
        }

        public void SetTrigger(string name)
        {
            // The trigger stays set here, whereas Unity clears a trigger once a transition
            // consumes it.
            parameters[name] = true;
        }
    }
}

namespace UnityEngine.UI
{
    // onClick and onValueChanged are what a scene wires to the scripts' handlers.
    public class Button : Component
    {
        public bool interactable = true;
        public Action onClick;
    }

    public class Toggle : Component
    {
        public bool isOn;
        public Action onValueChanged;
    }

    public class Image : Component
    {
        public Color color = Color.white;
    }

    public class ContentSizeFitter : Component
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem
    {
        /// <summary>
        /// Always present here, whereas in Unity current is null until a scene has an EventSystem.
        /// </summary>
        public static EventSystem current = new EventSystem();
        public GameObject currentSelectedGameObject;

        // Deselects the input field that had the focus and selects the new one, with their events.
        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject?.GetComponent<TMP_InputField>()?.onDeselect?.Invoke();
            currentSelectedGameObject = selected;
            selected?.GetComponent<TMP_InputField>()?.onSelect?.Invoke();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex;

        public GameObject[] GetRootGameObjects()
        {
            // Returns all roots, including objects kept by DontDestroyOnLoad; Unity holds those in
            // a separate scene and leaves them out.
            return Engine.roots.Select(t => t.gameObject).ToArray();
        }
    }

    public static class SceneManager
    {
        // Host: what each scene number builds.
        public static readonly Dictionary<int, Action> scenes = new Dictionary<int, Action>();

        // Swaps the scene at the end of the frame, keeping DontDestroyOnLoad objects.
        public static void LoadScene(int sceneBuildIndex)
        {
            Engine.nextScene = sceneBuildIndex;
        }

        public static Scene GetActiveScene()
        {
            return new Scene { buildIndex = Engine.scene };
        }
    }
}
