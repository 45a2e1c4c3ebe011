// A stand-in for Unity's API (UnityEngine), not Unity's code: a static scene of objects and
// components, run frame by frame by Engine.Run, with just the members that the plug-in calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static List<GameObject> objects = new List<GameObject>();
        internal static List<KeyValuePair<Object, float>> destroys = new List<KeyValuePair<Object, float>>();
        internal static List<Coroutine> coroutines = new List<Coroutine>();
        private static int frame = 0;

        /// <summary>
        /// Unlike Unity's loop, every frame here runs Start, then one FixedUpdate and one Update,
        /// then coroutines, then due destroys, all at the same 0.02 s step.
        /// </summary>
        public static void Run(float seconds)
        {
            for (int frames = Mathf.RoundToInt(seconds / Time.fixedDeltaTime); frames > 0; frames--)
            {
                frame++;
                Time.time = frame * Time.fixedDeltaTime;
                MonoBehaviour[] behaviours = Object.FindObjectsOfType<MonoBehaviour>();
                foreach (MonoBehaviour b in behaviours.Where(b => !b.started && b.enabled))
                {
                    b.started = true;
                    Call(b, "Start");
                }
                foreach (string message in new string[] { "FixedUpdate", "Update" })
                {
                    foreach (MonoBehaviour b in behaviours.Where(b => b.started && b.enabled))
                    {
                        Call(b, message);
                    }
                }
                foreach (Coroutine c in coroutines.ToArray())
                {
                    if (c.owner == null)
                    {
                        coroutines.Remove(c);
                    }
                    else if (Due(c.wakeAt))
                    {
                        c.Step();
                    }
                }
                foreach (KeyValuePair<Object, float> d in destroys.ToArray().Where(d => Due(d.Value)))
                {
                    destroys.Remove(d);
                    DestroyNow(d.Key);
                }
            }
        }

        private static bool Due(float at)
        {
            return at <= Time.time + 0.0001f;
        }

        internal static void Call(MonoBehaviour behaviour, string method, params object[] args)
        {
            MethodInfo m = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null)
            {
                m.Invoke(behaviour, args);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            obj.destroyed = true;
            if (obj is GameObject)
            {
                GameObject go = (GameObject)obj;
                foreach (Transform child in go.transform.children.ToArray())
                {
                    DestroyNow(child.gameObject);
                }
                go.transform.SetParent(null, false);
                objects.Remove(go);
                foreach (Component c in go.components.ToArray())
                {
                    DestroyNow(c);
                }
            }
            else if (obj is Component)
            {
                ((Component)obj).gameObject.components.Remove((Component)obj);
                if (obj is MonoBehaviour)
                {
                    Call((MonoBehaviour)obj, "OnDestroy");
                }
            }
        }
    }

    public class Object
    {
        public string name;
        internal bool destroyed = false;

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            Engine.destroys.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Engine.objects.ToArray().SelectMany(go => go.components.Cast<Object>().Prepend(go)).OfType<T>().ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = (object)a == null || a.destroyed;
            bool bGone = (object)b == null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }
    }

    public class GameObject : Object
    {
        public Transform transform;
        internal List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<Collider>();
            return primitive;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// This stub never calls Awake or OnEnable, so a component's first hook is Start on the
        /// next Run frame. Unity calls Awake as soon as the component is added.
        /// </summary>
        public Component AddComponent(System.Type type)
        {
            Component component = (Component)System.Activator.CreateInstance(type);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInParent<T>()
        {
            return transform.GetComponentInParent<T>();
        }

        /// <summary>
        /// Behaviours that lack the method are skipped silently here. Unity's SendMessage reports
        /// an error when there is no receiver.
        /// </summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (MonoBehaviour b in components.OfType<MonoBehaviour>().ToArray())
            {
                Engine.Call(b, methodName, value);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentsInChildren<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return gameObject.components.OfType<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>())).ToArray();
        }
    }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        internal List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 position
        {
            // World position here is only the parent's position plus the local offset. Unity also
            // applies the parent's rotation and scale.
            get { return parentTransform == null ? localPosition : parentTransform.position + localPosition; }
            set { localPosition = parentTransform == null ? value : value - parentTransform.position; }
        }

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                Vector3 world = position;
                SetParent(value, false);
                position = world;
            }
        }

        /// <summary>
        /// This stub ignores worldPositionStays and keeps the local position, so the world position
        /// shifts with the new parent. Unity keeps the world position when the flag is true.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
            }
            parentTransform = parent;
            if (parent != null)
            {
                parent.children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started = false;

        public void StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine();
            coroutine.owner = this;
            coroutine.routine = routine;
            if (coroutine.Step())
            {
                Engine.coroutines.Add(coroutine);
            }
        }
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float wakeAt;

        internal bool Step()
        {
            if (!routine.MoveNext())
            {
                Engine.coroutines.Remove(this);
                return false;
            }
            WaitForSeconds wait = routine.Current as WaitForSeconds;
            wakeAt = Time.time + (wait != null ? wait.seconds : 0f);
            return true;
        }
    }

    public class WaitForSeconds
    {
        internal float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        public static float time = 0f;
        public static float deltaTime = 0.02f;
        public static float fixedDeltaTime = 0.02f;
    }

    public class Renderer : Behaviour
    {
        /// <summary>
        /// This is a plain field here. Unity's material getter hands each renderer its own copy of
        /// the shared material.
        /// </summary>
        public Material material;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class TrailRenderer : Renderer
    {
        public float time;
        public float startWidth;
        public float endWidth;
        public Color startColor;
        public Color endColor;
        public bool emitting = true;
    }

    public class Material : Object
    {
        public Shader shader;
        private Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            properties = new Dictionary<string, object>(source.properties);
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public bool HasProperty(string name)
        {
            return properties.ContainsKey(name);
        }

        public Color GetColor(string name)
        {
            return HasProperty(name) ? (Color)properties[name] : new Color(0f, 0f, 0f, 0f);
        }

        public void SetColor(string name, Color value)
        {
            properties[name] = value;
        }

        public Texture GetTexture(string name)
        {
            return HasProperty(name) ? (Texture)properties[name] : null;
        }

        public void SetTexture(string name, Texture value)
        {
            properties[name] = value;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name yields a new shader here. Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader shader = new Shader();
            shader.name = name;
            return shader;
        }
    }

    public class Texture : Object
    {
    }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float range;
        public float intensity;
        public LightRenderMode renderMode;
    }

    public class Collider : Behaviour
    {
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public float drag;
        public bool isKinematic;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 velocity;
        public Vector3 angularVelocity;

        /// <summary>
        /// This stub ignores the mode and adds the force as an acceleration over one fixed step. No
        /// gravity is applied and velocity never moves the object, unlike Unity's physics.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (!isKinematic)
            {
                velocity = velocity + force * Time.fixedDeltaTime;
            }
        }
    }

    public class Collision
    {
        public GameObject gameObject;
        public Vector3 relativeVelocity;
    }

    public static class Physics
    {
        private static HashSet<System.Tuple<Collider, Collider>> ignored = new HashSet<System.Tuple<Collider, Collider>>();

        /// <summary>
        /// This stub tests only the distance to each collider's transform position. Unity uses each
        /// collider's actual shape.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && Vector3.Distance(c.transform.position, position) <= radius).ToArray();
        }

        /// <summary>
        /// Pairs are stored in the order given, so turning off (b, a) leaves an earlier (a, b) in
        /// place. Unity treats the pair as unordered.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (ignore)
            {
                ignored.Add(System.Tuple.Create(a, b));
            }
            else
            {
                ignored.Remove(System.Tuple.Create(a, b));
            }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b)
        {
            return ignored.Contains(System.Tuple.Create(a, b)) || ignored.Contains(System.Tuple.Create(b, a));
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 one
        {
            get { return new Vector3(1f, 1f, 1f); }
        }

        public float magnitude
        {
            get { return Mathf.Sqrt(x * x + y * y + z * z); }
        }

        public Vector3 normalized
        {
            get { return this * (1f / magnitude); }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 v, float f)
        {
            return new Vector3(v.x * f, v.y * f, v.z * f);
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            return a + (b - a) * Mathf.Clamp01(t);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString()
        {
            return "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f)
        {
            return (int)System.Math.Round(f);
        }

        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }

        public static float Sqrt(float f)
        {
            return (float)System.Math.Sqrt(f);
        }
    }

    public static class Random
    {
        private static System.Random random = new System.Random();

        public static float Range(float min, float max)
        {
            return min + (float)random.NextDouble() * (max - min);
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                return v.magnitude <= 1f ? v : insideUnitSphere;
            }
        }

        public static Vector3 onUnitSphere
        {
            get { return insideUnitSphere.normalized; }
        }
    }

    public enum PrimitiveType { Sphere, Cube }
    public enum LightType { Point }
    public enum LightRenderMode { ForcePixel }
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic }
    public enum ForceMode { Acceleration }
}
