// Stand-in for the Unity engine's objects, components and transforms (UnityEngine.dll can't be had here).
// There is no scene or player loop: the host creates objects and sends each frame's messages itself.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextInstanceID;

        private readonly int m_instanceID = ++s_nextInstanceID;
        private string m_name = "";
        private bool m_destroyed;

        public virtual string name { get { return m_name; } set { m_name = value; } }
        public HideFlags hideFlags;

        public int GetInstanceID()
        {
            return m_instanceID;
        }

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aIsNull = (object)a == null || a.m_destroyed;
            bool bIsNull = (object)b == null || b.m_destroyed;
            if (aIsNull || bIsNull)
            {
                return aIsNull && bIsNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return this == other as Object;
        }

        public override int GetHashCode()
        {
            return m_instanceID;
        }

        /// <summary>Destroys at once: a GameObject with its children and components (running OnDestroy), or a component.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            GameObject gameObject = obj as GameObject;
            Component component = obj as Component;
            if (gameObject != null)
            {
                gameObject.DestroyHierarchy();
            }
            else if (component != null)
            {
                component.gameObject.RemoveComponent(component);
            }

            obj.m_destroyed = true;
        }

        /// <summary>Copies the object, its components' fields and its children under parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject clone = GameObject.Clone(original);
            clone.name = original.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            return clone;
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return default(T);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            m_gameObject.GetComponentsInChildren(includeInactive, result);
        }

        public bool CompareTag(string tag)
        {
            return m_gameObject.tag == tag;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field in this stub: setting it runs no OnEnable or OnDisable, unlike Unity,
        /// where changing enabled sends those messages.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the message method (Awake, Update, OnDestroy...) that the behaviour declares, if any.</summary>
        internal void ReceiveMessage(string methodName)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();

        private readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public int layer;
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws when a tag that is not defined
        /// in the project is assigned.
        /// </summary>
        public string tag = "Untagged";

        /// <summary>A new active root object; a Transform type among components (RectTransform) becomes its transform.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_all.Add(this);

            Type transformType = typeof(Transform);
            foreach (Type type in components)
            {
                if (typeof(Transform).IsAssignableFrom(type))
                {
                    transformType = type;
                }
            }
            Attach((Component)Activator.CreateInstance(transformType));

            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get { return (Transform)m_components[0]; } }
        public bool activeSelf { get { return m_active; } }

        public bool activeInHierarchy
        {
            get { return m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Only the flag changes in this stub: no OnEnable, OnDisable or delayed Awake is sent,
            // unlike Unity, which sends these when an object is activated or deactivated.
            m_active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Adds a component and runs its Awake.</summary>
        public Component AddComponent(Type componentType)
        {
            Component component = Attach((Component)Activator.CreateInstance(componentType));
            // Awake runs here even when the object is inactive; Unity puts off Awake on an
            // inactive object until the object is first activated.
            SendMessageTo(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T)
                {
                    return (T)(object)component;
                }
            }

            return default(T);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            CollectInChildren(includeInactive, result);
        }

        private void CollectInChildren<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }

            foreach (Component component in m_components)
            {
                if (component is T)
                {
                    result.Add((T)(object)component);
                }
            }

            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.CollectInChildren(includeInactive, result);
            }
        }

        public bool CompareTag(string tag)
        {
            return this.tag == tag;
        }

        /// <summary>Runs the named method on each behaviour of this object: the host's frame (Update).</summary>
        public void SendMessage(string methodName)
        {
            // Inactive objects and disabled behaviours still receive the call, and a name that no
            // behaviour declares is skipped silently; Unity sends no messages to inactive objects
            // and, by default, logs an error when no component receives the message.
            foreach (Component component in m_components.ToArray())
            {
                SendMessageTo(component, methodName);
            }
        }

        /// <summary>The first active object with this name.</summary>
        public static GameObject Find(string name)
        {
            // The whole name is compared, so a name containing '/' matches only an object named
            // exactly that, unlike Unity, which reads such a name as a path down the hierarchy.
            return s_all.Find(gameObject => gameObject.activeInHierarchy && gameObject.name == name);
        }

        internal static IEnumerable<T> FindActiveComponents<T>()
        {
            foreach (GameObject gameObject in s_all.ToArray())
            {
                if (gameObject.activeInHierarchy)
                {
                    foreach (Component component in gameObject.m_components)
                    {
                        if (component is T)
                        {
                            yield return (T)(object)component;
                        }
                    }
                }
            }
        }

        internal static GameObject Clone(GameObject original)
        {
            GameObject clone = new GameObject(original.name, original.transform.GetType());
            clone.layer = original.layer;
            clone.tag = original.tag;
            clone.m_active = original.m_active;
            CopyFields(original.transform, clone.transform);
            clone.transform.localPosition = original.transform.localPosition;
            clone.transform.localRotation = original.transform.localRotation;
            clone.transform.localScale = original.transform.localScale;

            List<Component> copies = new List<Component>();
            for (int i = 1; i < original.m_components.Count; i++)
            {
                Component copy = clone.Attach((Component)Activator.CreateInstance(original.m_components[i].GetType()));
                CopyFields(original.m_components[i], copy);
                copies.Add(copy);
            }

            for (int i = 0; i < original.transform.childCount; i++)
            {
                Clone(original.transform.GetChild(i).gameObject).transform.SetParent(clone.transform, false);
            }

            foreach (Component copy in copies)
            {
                SendMessageTo(copy, "Awake");
            }

            return clone;
        }

        private static void CopyFields(Component source, Component target)
        {
            for (Type type = source.GetType(); type != typeof(Component) && type != typeof(Transform); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field is copied, private and non-serialized ones included,
                    // and references are copied as they are, so a field pointing into the
                    // original's hierarchy still points there; Unity copies only serialized fields
                    // and remaps references inside the copied hierarchy to the clone's objects.
                    field.SetValue(target, field.GetValue(source));
                }
            }
        }

        private static void SendMessageTo(Component component, string methodName)
        {
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                behaviour.ReceiveMessage(methodName);
            }
        }

        private Component Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
            return component;
        }

        internal void RemoveComponent(Component component)
        {
            m_components.Remove(component);
            SendMessageTo(component, "OnDestroy");
        }

        internal void DestroyHierarchy()
        {
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                Destroy(transform.GetChild(i).gameObject);
            }

            transform.SetParent(null, false);
            foreach (Component component in m_components.ToArray())
            {
                SendMessageTo(component, "OnDestroy");
                component.MarkDestroyed();
            }
            s_all.Remove(this);
        }
    }

    public class Transform : Component
    {
        private Transform m_parent;
        private readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Transform parent { get { return m_parent; } set { SetParent(value); } }
        public int childCount { get { return m_children.Count; } }

        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.TransformPoint(localPosition); }
            set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get { return m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale); }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (m_parent != null)
            {
                m_parent.m_children.Remove(this);
            }

            m_parent = newParent;
            if (newParent != null)
            {
                newParent.m_children.Add(this);
            }

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform current = this; current != null; current = current.m_parent)
            {
                if (current == ancestor)
                {
                    return true;
                }
            }

            return false;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return m_parent == null ? inParent : m_parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = m_parent == null ? point : m_parent.InverseTransformPoint(point);
            return DivideByScale(Quaternion.Inverse(localRotation) * (inParent - localPosition));
        }

        public Vector3 TransformDirection(Vector3 direction)
        {
            return rotation * direction;
        }

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 inParent = m_parent == null ? vector : m_parent.InverseTransformVector(vector);
            return DivideByScale(Quaternion.Inverse(localRotation) * inParent);
        }

        private Vector3 DivideByScale(Vector3 v)
        {
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in GameObject.FindActiveComponents<Camera>())
                {
                    if (camera.enabled && camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }

                return null;
            }
        }
    }

    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }
}
