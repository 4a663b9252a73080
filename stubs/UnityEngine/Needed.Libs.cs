// Stand-in for UnityEngine members that BepInEx/Jotunn stand-ins need (H5); placeholders until the engine helper's versions arrive.
using System; using System.Collections;
namespace UnityEngine {
public enum KeyCode { None = 0 }
public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
public partial class Object { public string name { get; set; } public static void DontDestroyOnLoad(Object o) {} public static T Instantiate<T>(T o, Transform p) where T : Object => o;
 public static implicit operator bool(Object o) => o is object; }
public partial class GameObject { public GameObject(string n) {} public GameObject(string n, params Type[] t) {} public Component AddComponent(Type t) => null; public T AddComponent<T>() where T : Component => null; public T GetComponent<T>() => default; public void SetActive(bool b) {} public Transform transform => null; }
public partial class Component { public T GetComponent<T>() => default; public Transform transform => null; public GameObject gameObject => null; }
public partial class Transform { public void SetParent(Transform p, bool w) {} public Transform parent => null; }
public partial class MonoBehaviour { public Coroutine StartCoroutine(IEnumerator e) => null; }
public partial class ScriptableObject { public static T CreateInstance<T>() where T : ScriptableObject => null; }
public static partial class Resources { public static T[] FindObjectsOfTypeAll<T>() where T : Object => null; }
public static partial class Input { public static bool GetKey(KeyCode k) => false; public static bool GetKeyDown(KeyCode k) => false; public static bool GetKeyUp(KeyCode k) => false; }
public partial struct Color { public float r,g,b,a; public Color(float r, float g, float b, float a) { this.r=r; this.g=g; this.b=b; this.a=a; } }
public partial struct Vector2 { public float x,y; public Vector2(float x, float y) { this.x=x; this.y=y; } }
public partial struct Vector3 { public float x,y,z; public Vector3(float x, float y, float z) { this.x=x; this.y=y; this.z=z; } }
public partial struct Vector4 { public float x,y,z,w; public Vector4(float x, float y, float z, float w) { this.x=x; this.y=y; this.z=z; this.w=w; } }
public partial struct Quaternion { public float x,y,z,w; public Quaternion(float x, float y, float z, float w) { this.x=x; this.y=y; this.z=z; this.w=w; } public static Quaternion Euler(float x, float y, float z) => default; }
public partial class Texture2D { public Texture2D(int w, int h) {} }
public partial class Sprite { public static Sprite Create(Texture2D t, Rect r, Vector2 p) => null; }
public partial struct Rect { public Rect(float x, float y, float w, float h) {} }
public partial class Font { public Font(string n) {} }
public partial class Canvas { public RenderMode renderMode; public int sortingOrder; }
}
