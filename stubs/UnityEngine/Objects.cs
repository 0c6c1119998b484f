// Stand-in for the Unity engine: objects, game objects, components, transforms and the attributes the scripts carry.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0
    }

    public class Object
    {
        internal bool IsDestroyed;

        public string name { get; set; }

        /// <summary>Destroys at once: OnDisable, then OnDestroy; afterwards the object compares equal to null.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.IsDestroyed)
            {
                return;
            }

            switch (obj)
            {
                case GameObject gameObject:
                    gameObject.DestroyHierarchy();
                    break;
                case Component component:
                    component.DestroyComponent();
                    break;
                default:
                    obj.IsDestroyed = true;
                    break;
            }
        }

        /// <summary>The stand-in loads a single scene, so every object already survives.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var component in Engine.LiveComponents())
            {
                if (component is T found && component.gameObject.ActiveInHierarchy)
                {
                    return found;
                }
            }

            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var component in Engine.LiveComponents())
            {
                if (component is T match && component.gameObject.ActiveInHierarchy)
                {
                    found.Add(match);
                }
            }

            return found.ToArray();
        }

        private static bool IsNull(Object obj) => obj is null || obj.IsDestroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b))
            {
                return IsNull(a) && IsNull(b);
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj ? this == obj : other is null && IsDestroyed;

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            _components.Add(transform);
            foreach (var type in components)
            {
                if (type != typeof(RectTransform))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; }

        public bool activeSelf => _activeSelf;

        internal bool ActiveInHierarchy =>
            !IsDestroyed && _activeSelf && (transform.Parent is null || transform.Parent.gameObject.ActiveInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }

            _activeSelf = value;
            RefreshActivation(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            _components.Add(component);
            Engine.Register(component);
            if (component is Behaviour behaviour)
            {
                behaviour.RefreshActivation();
            }

            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in _components)
            {
                if (component is T found && !component.IsDestroyed)
                {
                    return found;
                }
            }

            return default;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (var component in _components)
            {
                if (component is T match && !component.IsDestroyed)
                {
                    found.Add(match);
                }
            }

            return found.ToArray();
        }

        internal void RemoveComponent(Component component) => _components.Remove(component);

        /// <summary>Brings every behaviour under <paramref name="root"/> in line with its active state.</summary>
        internal static void RefreshActivation(GameObject root)
        {
            foreach (var component in root._components.ToArray())
            {
                if (component is Behaviour behaviour)
                {
                    behaviour.RefreshActivation();
                }
            }

            foreach (var child in root.transform.Children.ToArray())
            {
                RefreshActivation(child.gameObject);
            }
        }

        internal void DestroyHierarchy()
        {
            foreach (var child in transform.Children.ToArray())
            {
                child.gameObject.DestroyHierarchy();
            }

            foreach (var component in _components.ToArray())
            {
                if (component is Behaviour behaviour)
                {
                    behaviour.Disable();
                }
            }

            foreach (var component in _components.ToArray())
            {
                component.DestroyComponent();
            }

            IsDestroyed = true;
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject.transform;

        internal void Attach(GameObject owner)
        {
            _gameObject = owner;
            name = owner.name;
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();

        internal void DestroyComponent()
        {
            if (IsDestroyed)
            {
                return;
            }

            if (this is Behaviour behaviour)
            {
                behaviour.Disable();
                behaviour.SendDestroy();
            }

            IsDestroyed = true;
            Engine.Unregister(this);
            _gameObject.RemoveComponent(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        private bool _awoken;
        private bool _enableSent;

        internal bool Started;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }

                _enabled = value;
                RefreshActivation();
            }
        }

        internal bool ActiveAndEnabled => !IsDestroyed && _enabled && gameObject.ActiveInHierarchy;

        internal bool Awoken => _awoken;

        /// <summary>Awake on first activation; OnEnable/OnDisable as the enabled and active state changes.</summary>
        internal void RefreshActivation()
        {
            if (IsDestroyed)
            {
                return;
            }

            if (!gameObject.ActiveInHierarchy)
            {
                Engine.StopCoroutines(this);
                Disable();
                return;
            }

            if (!_awoken)
            {
                _awoken = true;
                Engine.Send(this, "Awake");
                if (IsDestroyed)
                {
                    return;
                }
            }

            if (_enabled && !_enableSent)
            {
                _enableSent = true;
                Engine.Send(this, "OnEnable");
            }
            else if (!_enabled)
            {
                Disable();
            }
        }

        internal void Disable()
        {
            if (!_enableSent)
            {
                return;
            }

            _enableSent = false;
            Engine.Send(this, "OnDisable");
        }

        internal void SendDestroy()
        {
            Engine.StopCoroutines(this);
            if (_awoken)
            {
                Engine.Send(this, "OnDestroy");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localEulerAngles => localRotation.eulerAngles;

        internal Transform Parent => _parent;

        internal List<Transform> Children => _children;

        /// <summary>Position in the parent's space; a RectTransform works it out from its anchors.</summary>
        internal virtual Vector3 LocalPosition => default;

        /// <summary>The transform whose space this one is placed in.</summary>
        internal virtual Transform SpaceParent => _parent;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            _parent?._children.Add(this);
            if (!gameObject.IsDestroyed)
            {
                GameObject.RefreshActivation(gameObject);
            }
        }

        public void SetAsFirstSibling()
        {
            if (_parent == null)
            {
                return;
            }

            _parent._children.Remove(this);
            _parent._children.Insert(0, this);
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            var local = LocalPosition + localRotation * Vector3.Scale(localScale, position);
            return SpaceParent != null ? SpaceParent.TransformPoint(local) : local;
        }

        internal Vector3 InverseTransformPoint(Vector3 position)
        {
            var inParent = SpaceParent != null ? SpaceParent.InverseTransformPoint(position) : position;
            var unrotated = localRotation.Inverse() * (inParent - LocalPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
        }
    }
}
