// Stand-in for the Unity engine's object model: GameObjects in a scene, components with Unity's
// messages, the transform hierarchy and Instantiate. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public override string ToString() => name;

        public static void Destroy(Object obj) => PlayerLoop.DestroyAtEndOfFrame(obj);

        // Clones the hierarchy with its components; references into the original hierarchy are
        // pointed at the clone's own objects, as Unity does.
        public static GameObject Instantiate(GameObject original, Transform parent = null, bool worldPositionStays = false)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneHierarchy(original, map);
            clone.name = original.name + "(Clone)";
            foreach (var pair in map)
            {
                if (pair.Value is Component component)
                {
                    foreach (FieldInfo field in SerializedFields(component.GetType()))
                    {
                        if (field.GetValue(component) is Object target && map.TryGetValue(target, out Object mapped))
                        {
                            field.SetValue(component, mapped);
                        }
                    }
                }
            }
            clone.transform.SetParent(parent, worldPositionStays);
            return clone;
        }

        private static GameObject CloneHierarchy(GameObject original, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(original.name, false) { tag = original.tag };
            clone.activeSelf = original.activeSelf;
            map[original] = clone;
            map[original.transform] = clone.transform;
            clone.transform.localPosition = original.transform.localPosition;
            clone.transform.localRotation = original.transform.localRotation;
            foreach (Component component in original.components.Where(c => !(c is Transform)))
            {
                Component copy = clone.AddComponent(component.GetType(), false);
                foreach (FieldInfo field in SerializedFields(component.GetType()))
                {
                    field.SetValue(copy, field.GetValue(component));
                }
                map[component] = copy;
            }
            foreach (Transform child in original.transform)
            {
                CloneHierarchy(child.gameObject, map).transform.SetParent(clone.transform, false);
            }
            return clone;
        }

        // The fields Unity serializes: public ones and those marked [SerializeField].
        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (; type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsPublic || field.IsDefined(typeof(SerializeField)))
                    {
                        yield return field;
                    }
                }
            }
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return PlayerLoop.AllComponents().OfType<T>().FirstOrDefault(c => (c as Component).gameObject.activeInHierarchy);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public string tag = "Untagged";

        public GameObject(string name = "New Game Object") : this(name, true) { }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(RectTransform), false);
            if (inScene)
            {
                PlayerLoop.roots.Add(transform);
            }
        }

        public bool activeInHierarchy =>
            activeSelf && !destroyed && (transform.parent == null ? PlayerLoop.roots.Contains(transform) : transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T), true);

        internal Component AddComponent(Type type, bool wake)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            PlayerLoop.Register(component);
            if (wake && activeInHierarchy)
            {
                PlayerLoop.Wake(component);
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>()
        {
            if (!activeInHierarchy)
            {
                return default;
            }
            T found = GetComponent<T>();
            foreach (Transform child in transform)
            {
                if (found != null) break;
                found = child.gameObject.GetComponentInChildren<T>();
            }
            return found;
        }

        public bool CompareTag(string value) => tag == value;

        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            bool was = activeInHierarchy;
            activeSelf = value;
            PlayerLoop.ActivationChanged(this, was);
        }

        public static GameObject Find(string name) => PlayerLoop.AllObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public bool CompareTag(string value) => gameObject.CompareTag(value);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);
    }

    public class Collider : Component { }

    // Keeps the state it was last told to play; there is no animation.
    public class Animator : Behaviour
    {
        public string playingState { get; private set; }
        public void Play(string stateName) => playingState = stateName;
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            bool was = gameObject.activeInHierarchy;
            (parent == null ? PlayerLoop.roots : parent.children).Remove(this);
            parent = newParent;
            (parent == null ? PlayerLoop.roots : parent.children).Add(this);
            PlayerLoop.ActivationChanged(gameObject, was);
        }

        // Rotations are kept as Euler angles and positions are local; nothing is drawn from them.
        public Vector3 position { get => localPosition; set => localPosition = value; }
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 eulerAngles { get => localEulerAngles; set => localEulerAngles = value; }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
        {
            Vector3 angles = localRotation.angles;
            localRotation = Quaternion.Euler(angles.x + xAngle, angles.y + yAngle, angles.z + zAngle);
        }
    }

    public class RectTransform : Transform { }
}
