// Stand-in for the Unity engine (UnityEngine core): objects, components, hierarchy, the frame loop and its clock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        // Every live object, so Resources.FindObjectsOfTypeAll and FindObjectsOfType can answer.
        internal static readonly List<Object> all = new List<Object>();
        static readonly List<KeyValuePair<Object, double>> pendingDestroy = new List<KeyValuePair<Object, double>>();
        [NonSerialized] internal bool destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public Object()
        {
            all.Add(this);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Every Instantiate overload casts the original to GameObject, so a component or
            // ScriptableObject original fails with InvalidCastException here, whereas Unity clones
            // it (a component together with its whole GameObject) and returns the matching copy.
            return (T)(Object)GameObject.Clone((GameObject)(Object)original, parent, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiate(original, position, rotation, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)(Object)GameObject.Clone((GameObject)(Object)original, parent, new Pose(position, rotation));
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            // Destruction takes effect at the end of the frame it is due in, as in the engine.
            if ((object)obj != null && !obj.destroyed) pendingDestroy.Add(new KeyValuePair<Object, double>(obj, Engine.now + t));
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // Scenes are never unloaded here, so every object already survives.
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Only components are filtered by their GameObject's active state, so inactive
            // GameObjects, prefab roots included, are still returned when T is GameObject, unlike
            // Unity, which leaves out inactive objects.
            return all.OfType<T>().Where(o => !o.destroyed && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();
        }

        internal static void ProcessDestroys()
        {
            bool any = false;
            for (int i = 0; i < pendingDestroy.Count; i++)
            {
                if (pendingDestroy[i].Value > Engine.now + 1e-9) continue;
                Object target = pendingDestroy[i].Key;
                pendingDestroy.RemoveAt(i--);
                if (target.destroyed) continue;
                any = true;
                if (target is GameObject go) go.DestroyNow();
                else if (target is Component component) component.DestroyNow();
                else target.destroyed = true;
            }
            if (!any) return;
            all.RemoveAll(o => o.destroyed);
            BoxCollider.boxes.RemoveAll(b => b.destroyed);
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.destroyed, yNull = (object)y == null || y.destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return (object)exists != null && !exists.destroyed;
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && destroyed;
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // Unlike Unity, which calls Awake and OnEnable on a newly created ScriptableObject,
            // this stub sends it no message.
            return Activator.CreateInstance<T>();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);

        internal virtual void Refresh() { }

        internal void DestroyNow()
        {
            if (this is Behaviour behaviour) behaviour.Stop(true);
            destroyed = true;
            owner.components.Remove(this);
        }
    }

    // The script messages the engine sends, by name.
    internal enum Message { Awake, OnEnable, OnDisable, OnDestroy, Update, OnGUI }

    public class Behaviour : Component
    {
        // Behaviours with OnEnable called and no OnDisable yet, in the order they started; the frame loop runs these.
        internal static readonly List<Behaviour> running = new List<Behaviour>();
        static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();
        /// <summary>
        /// Only these six messages are looked up and sent, so Start, FixedUpdate, LateUpdate and
        /// Unity's other script messages never run in this stub.
        /// </summary>
        static readonly string[] MessageNames = Enum.GetNames(typeof(Message));
        bool enabledSelf = true;
        [NonSerialized] bool awoken, started;

        public bool enabled
        {
            get { return enabledSelf; }
            set { enabledSelf = value; Refresh(); }
        }

        internal bool IsRunning => started;

        internal override void Refresh()
        {
            if (destroyed || owner == null || !owner.activeInHierarchy)
            {
                Stop(false);
                return;
            }
            if (!awoken)
            {
                awoken = true;
                Send(Message.Awake);
                if (destroyed) return;
            }
            if (enabledSelf && !started)
            {
                started = true;
                running.Add(this);
                Send(Message.OnEnable);
            }
            else if (!enabledSelf) Stop(false);
        }

        internal void Stop(bool destroying)
        {
            if (started)
            {
                started = false;
                running.Remove(this);
                Send(Message.OnDisable);
            }
            if (destroying && awoken) Send(Message.OnDestroy);
        }

        internal bool Has(Message message) => Messages(GetType())[(int)message] != null;

        internal void Send(Message message)
        {
            MethodInfo method = Messages(GetType())[(int)message];
            if (method == null) return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs an exception from a message and carries on with the frame.
                BepInEx.Logging.Logger.Write("Error", "Unity", e.InnerException);
            }
        }

        static MethodInfo[] Messages(Type type)
        {
            if (messages.TryGetValue(type, out MethodInfo[] found)) return found;
            found = new MethodInfo[MessageNames.Length];
            for (int i = 0; i < MessageNames.Length; i++)
            {
                for (Type t = type; t != null && found[i] == null; t = t.BaseType)
                    found[i] = t.GetMethod(MessageNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            messages[type] = found;
            return found;
        }
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool asset;
        [NonSerialized] readonly Transform transformComponent;
        bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transformComponent = new Transform { owner = this };
            components.Add(transformComponent);
        }

        public Transform transform => transformComponent;
        public int layer { get; set; }
        public string tag { get; set; }
        public Scene scene => new Scene(!Root.asset);
        internal GameObject Root => transform.parentTransform == null ? this : transform.parentTransform.gameObject.Root;
        // Prefabs and bundle assets belong to no scene, so they never count as active.
        internal bool activeInHierarchy => activeSelf && (transform.parentTransform == null ? !asset : transform.parentTransform.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Host side: the mod loader adds plug-in classes it found by reflection.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            component.Refresh();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components) if (component is T match) return match;
            return default;
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return Subtree().Where(o => includeInactive || o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            RefreshTree();
        }

        internal void RefreshTree()
        {
            foreach (GameObject o in Subtree().ToList())
                foreach (Component component in o.components.ToList()) component.Refresh();
        }

        internal IEnumerable<GameObject> Subtree()
        {
            yield return this;
            foreach (Transform child in transform.children.ToList())
                foreach (GameObject o in child.gameObject.Subtree()) yield return o;
        }

        internal void DestroyNow()
        {
            List<GameObject> tree = Subtree().ToList();
            foreach (GameObject o in tree)
                foreach (Component component in o.components.ToList()) if (component is Behaviour behaviour) behaviour.Stop(true);
            foreach (GameObject o in tree)
            {
                foreach (Component component in o.components) component.destroyed = true;
                o.destroyed = true;
            }
            if (transform.parentTransform != null) transform.parentTransform.children.Remove(transform);
        }

        internal static GameObject Clone(GameObject source, Transform parent, Pose? pose)
        {
            // Copies the whole hierarchy first, then every field, so references inside it point at the copy.
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            // Placed before it wakes, so Awake already sees its final parent and pose.
            copy.transform.parentTransform = parent;
            if (parent != null) parent.children.Add(copy.transform);
            if (pose.HasValue)
            {
                copy.transform.position = pose.Value.position;
                copy.transform.rotation = pose.Value.rotation;
            }
            copy.RefreshTree();
            return copy;
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags, activeSelf = source.activeSelf };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components)
            {
                if (component is Transform) continue;
                Component clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.owner = copy;
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute), false) || field.IsInitOnly) continue;
                    object value = field.GetValue(from);
                    if (value is Object reference && map.TryGetValue(reference, out Object mapped)) value = mapped;
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        Array copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object element && map.TryGetValue(element, out Object elementCopy)) copy.SetValue(elementCopy, i);
                        value = copy;
                    }
                    // Private fields without SerializeField are copied too, and lists, non-Object
                    // arrays and other class instances are shared between original and copy rather
                    // than duplicated; Unity's Instantiate copies only serialized fields and
                    // rebuilds them.
                    field.SetValue(to, value);
                }
            }
        }
    }

    public sealed class Transform : Component
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        Vector3 local;
        Quaternion localRot = Quaternion.identity;
        Vector3 scale = Vector3.one;

        public Vector3 localPosition { get { return local; } set { local = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = value; } }
        public Vector3 localScale { get { return scale; } set { scale = value; } }

        public Vector3 position
        {
            get { return parentTransform == null ? local : parentTransform.TransformPoint(local); }
            set { local = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        /// <summary>Host side: world rotation, as the game part turns players and reads facings.</summary>
        public Quaternion rotation
        {
            get { return parentTransform == null ? localRot : Quaternion.Multiply(parentTransform.rotation, localRot); }
            set { localRot = parentTransform == null ? value : Quaternion.Multiply(Quaternion.Inverse(parentTransform.rotation), value); }
        }

        public Vector3 forward => rotation * Vector3.forward;
        internal Vector3 lossyScale => parentTransform == null ? scale : Vector3.Scale(parentTransform.lossyScale, scale);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            Quaternion worldRotation = rotation;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = parent;
            if (parent != null) parent.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
                rotation = worldRotation;
            }
            gameObject.RefreshTree();
        }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 inParent = local + localRot * Vector3.Scale(scale, position);
            return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 inParent = parentTransform == null ? position : parentTransform.InverseTransformPoint(position);
            Vector3 unrotated = Quaternion.Inverse(localRot) * (inParent - local);
            return new Vector3(unrotated.x / scale.x, unrotated.y / scale.y, unrotated.z / scale.z);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (t == parent) return true;
            return false;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.all.OfType<T>().Where(o => !o.destroyed).ToArray();
        }
    }

    public static class Time
    {
        public static float deltaTime => (float)Engine.delta;
        public static int frameCount => Engine.frame;
        /// <summary>
        /// Real time moves only when Step is called, so it stands still within a frame, unlike
        /// Unity, whose realtimeSinceStartup follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup => (float)Engine.now;
        public static double realtimeSinceStartupAsDouble => Engine.now;
        public static float time => (float)Engine.now;
    }

    public static class Application
    {
        public static event UnityAction onBeforeRender;
        public static event Action quitting;

        internal static void BeforeRender() => onBeforeRender?.Invoke();
        internal static void Quit() => quitting?.Invoke();
    }

    /// <summary>
    /// Host side, the stand-in's own: the player loop the game part steps. One clock drives game
    /// time, real time, input time and network time, so peers stepped together agree.
    /// </summary>
    public static class Engine
    {
        public const double FrameSeconds = 1d / 60d;
        internal static double now, delta;
        internal static int frame;
        // Input and network receive run before scripts each frame, as the engine's early update does.
        internal static event Action EarlyUpdate;

        public static double Now => now;

        public static void Step()
        {
            Step(now + FrameSeconds);
        }

        /// <summary>
        /// A step runs only early update, Update, before-render callbacks, one Repaint OnGUI pass
        /// and due destroys; Unity's player loop also runs FixedUpdate, physics, LateUpdate,
        /// coroutines and more than one OnGUI event per frame, none of which happen here.
        /// </summary>
        public static void Step(double time)
        {
            delta = Math.Max(0, time - now);
            now = time;
            frame++;
            EarlyUpdate?.Invoke();
            foreach (Behaviour behaviour in Behaviour.running.ToArray())
                if (behaviour.IsRunning && behaviour.Has(Message.Update)) behaviour.Send(Message.Update);
            Application.BeforeRender();
            GUI.drawn.Clear();
            Event.current = new Event(EventType.Repaint);
            foreach (Behaviour behaviour in Behaviour.running.ToArray())
                if (behaviour.IsRunning && behaviour.Has(Message.OnGUI)) behaviour.Send(Message.OnGUI);
            Object.ProcessDestroys();
        }

        /// <summary>A level scene finished loading.</summary>
        public static void LoadScene()
        {
            SceneManager.Loaded();
        }

        public static void Quit()
        {
            Application.Quit();
        }
    }
}
