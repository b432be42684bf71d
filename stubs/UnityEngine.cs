// Stand-in for the Unity engine (UnityEngine), which is not on this machine: a plain tree of
// GameObjects and Transforms with components, only the members the plug-in and the stand-in
// game call. It draws nothing; RectTransform.rect is the object's rectangle on screen.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private string _name = string.Empty;
        internal bool Destroyed;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        // A destroyed object compares equal to null, as Unity's objects do.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed;
            bool bNull = b is null || b.Destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        // Copies the whole tree with copies of its components and puts the copy last under parent.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // No Awake or OnEnable runs on the copy here, even when it is active, while Unity
            // calls them on an active instantiated object.
            GameObject copy = original.CloneTree();
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            return copy;
        }

        /// <summary>
        /// Destruction takes effect at once here: the object leaves its parent, compares equal to
        /// null straight away, and gets no OnDisable or OnDestroy call. Unity waits until the end
        /// of the frame and then calls them.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                go.MarkDestroyed();
                return;
            }
            if (obj is Component c)
            {
                c.gameObject.Components.Remove(c);
            }
            obj.Destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new RectTransform());
        }

        private GameObject()
        {
        }

        // Every GameObject's transform is a RectTransform, and it is the first component.
        public Transform transform
        {
            get { return (Transform)Components[0]; }
        }

        public bool activeSelf
        {
            get { return _activeSelf; }
        }

        public bool activeInHierarchy
        {
            get { return _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only a change to active sends OnEnable here; turning an object off calls no OnDisable,
        /// as Unity would.
        /// </summary>
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (!was && activeInHierarchy)
            {
                SendOnEnable(this);
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // The object already has its RectTransform; adding one hands that back.
            if (transform is T own)
            {
                return own;
            }
            T c = new T();
            Attach(c);
            return c;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return transform.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return transform.GetComponentsInChildren<T>(includeInactive);
        }

        private void Attach(Component c)
        {
            c.Owner = this;
            Components.Add(c);
        }

        internal GameObject CloneTree()
        {
            GameObject copy = new GameObject { name = name, _activeSelf = _activeSelf };
            foreach (Component c in Components)
            {
                copy.Attach(c.CloneFor());
            }
            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.CloneTree().transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        internal void MarkDestroyed()
        {
            Destroyed = true;
            foreach (Component c in Components)
            {
                c.Destroyed = true;
            }
            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.MarkDestroyed();
            }
        }

        // Unity calls OnEnable on the behaviours of every object that has just become active.
        private static void SendOnEnable(GameObject go)
        {
            foreach (Component c in go.Components.ToArray())
            {
                if (c is MonoBehaviour b)
                {
                    b.SendOnEnable();
                }
            }
            for (int i = 0; i < go.transform.childCount; i++)
            {
                GameObject child = go.transform.GetChild(i).gameObject;
                if (child.activeSelf)
                {
                    SendOnEnable(child);
                }
            }
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject
        {
            get { return Owner; }
        }

        public Transform transform
        {
            get { return Owner.transform; }
        }

        public override string name
        {
            get { return Owner.name; }
            set { Owner.name = value; }
        }

        public T GetComponent<T>()
        {
            return Owner.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        // Depth first, in sibling order, this object first.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        /// <summary>
        /// Inactive objects are searched too, while Unity's parameterless GetComponentInParent
        /// skips them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; !(t is null); t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }
            return default;
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in t.gameObject.Components)
            {
                if (c is T item)
                {
                    found.Add(item);
                }
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Collect(t.GetChild(i), includeInactive, found);
            }
        }

        // A copy for Instantiate: nothing that can change is shared with the original.
        internal virtual Component CloneFor()
        {
            Component c = (Component)MemberwiseClone();
            c.Owner = null;
            return c;
        }
    }

    public class MonoBehaviour : Component
    {
        protected virtual void OnEnable()
        {
        }

        internal void SendOnEnable()
        {
            OnEnable();
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        private List<Transform> _children = new List<Transform>();

        public Transform parent
        {
            get { return _parent; }
        }

        public int childCount
        {
            get { return _children.Count; }
        }

        public Transform GetChild(int index)
        {
            return _children[index];
        }

        /// <summary>
        /// worldPositionStays is ignored because no positions are kept; the transform is always
        /// removed from its old parent's list and added last to the new one.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            _parent?._children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            if (_parent is null)
            {
                return;
            }
            _parent._children.Remove(this);
            _parent._children.Insert(0, this);
        }

        public void SetAsLastSibling()
        {
            if (_parent is null)
            {
                return;
            }
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        internal override Component CloneFor()
        {
            Transform t = (Transform)base.CloneFor();
            t._parent = null;
            t._children = new List<Transform>();
            return t;
        }
    }

    public class RectTransform : Transform
    {
        private Rect? _rect;

        /// <summary>
        /// Anchors, offsets and pivot are only stored and never change rect, unlike Unity, where
        /// they place the rectangle.
        /// </summary>
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; }

        // The rectangle on screen: a child of a horizontal layout group takes its slot in the row
        // (its LayoutElement's preferred width, else an equal share), other objects keep the one
        // the game gave them or fill their parent.
        public Rect rect
        {
            get
            {
                RectTransform p = parent as RectTransform;
                UI.HorizontalLayoutGroup row = p is null ? null : p.GetComponent<UI.HorizontalLayoutGroup>();
                if (row != null)
                {
                    return SlotIn(p, row.spacing);
                }
                if (_rect.HasValue)
                {
                    return _rect.Value;
                }
                return p is null ? new Rect(0f, 0f, 0f, 0f) : p.rect;
            }
            set { _rect = value; }
        }

        /// <summary>
        /// Unity's rect does not work this way, because there the layout group sizes the children.
        /// Here the row's own rect is shared among the children whose activeSelf is true, in
        /// sibling order. A row 600 wide with spacing 10 and five shown children gives each child
        /// without a positive preferred width (600 − 4 × 10) / 5 = 112, and x moves on by width +
        /// spacing. A child that is not shown gets a zero-size rect past the last slot.
        /// </summary>
        private Rect SlotIn(RectTransform row, float spacing)
        {
            Rect area = row.rect;
            List<Transform> shown = new List<Transform>();
            for (int i = 0; i < row.childCount; i++)
            {
                if (row.GetChild(i).gameObject.activeSelf)
                {
                    shown.Add(row.GetChild(i));
                }
            }
            float x = area.x;
            foreach (Transform child in shown)
            {
                UI.LayoutElement le = child.GetComponent<UI.LayoutElement>();
                float width = le != null && le.preferredWidth > 0f
                    ? le.preferredWidth
                    : (area.width - spacing * (shown.Count - 1)) / shown.Count;
                if (ReferenceEquals(child, this))
                {
                    return new Rect(x, area.y, width, area.height);
                }
                x += width + spacing;
            }
            return new Rect(x, area.y, 0f, 0f);
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero
        {
            get { return new Vector2(0f, 0f); }
        }

        public static Vector2 one
        {
            get { return new Vector2(1f, 1f); }
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white
        {
            get { return new Color(1f, 1f, 1f, 1f); }
        }

        /// <summary>
        /// All four channels must match exactly here, while Unity's Color == accepts tiny
        /// differences.
        /// </summary>
        public static bool operator ==(Color x, Color y)
        {
            return x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        }

        public static bool operator !=(Color x, Color y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            return other is Color c && this == c;
        }

        public override int GetHashCode()
        {
            return (r, g, b, a).GetHashCode();
        }
    }

    // Moved on by whoever runs the frames (the stand-in game).
    public static class Time
    {
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }

    public class Sprite : Object
    {
    }

    public class Camera : Component
    {
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
    }

    public class Canvas : MonoBehaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public class CanvasGroup : MonoBehaviour
    {
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public enum TextAnchor
    {
        UpperCenter,
        MiddleLeft,
    }

    public static class RectTransformUtility
    {
        // The stand-in has no cameras: every rect is already on screen.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return rect.rect.Contains(screenPoint);
        }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private System.Collections.Generic.List<System.Action> _listeners = new System.Collections.Generic.List<System.Action>();

        public void AddListener(System.Action call)
        {
            _listeners.Add(call);
        }

        /// <summary>
        /// Every listener is cleared here, including those copied with an object, while Unity's
        /// keeps the listeners saved with the object.
        /// </summary>
        public void RemoveAllListeners()
        {
            _listeners.Clear();
        }

        public void Invoke()
        {
            foreach (System.Action call in _listeners.ToArray())
            {
                call();
            }
        }

        // A copy of the object's listeners goes with a copied object, as the saved ones do in Unity.
        internal UnityEvent Copy()
        {
            return new UnityEvent { _listeners = new System.Collections.Generic.List<System.Action>(_listeners) };
        }
    }
}
