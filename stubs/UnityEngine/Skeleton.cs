// Stand-in for the Unity engine (UnityEngine.CoreModule and its sibling modules): the type skeleton.
// Every type here is partial; the engine helper fills the members in the other files of this folder.
namespace UnityEngine
{
    public partial class Object { }
    public partial class GameObject : Object { }
    public partial class Component : Object { }
    public partial class Transform : Component { }
    public partial class RectTransform : Transform { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public partial class ScriptableObject : Object { }
    public partial class Renderer : Component { }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }
    public partial class LineRenderer : Renderer { }
    public partial class TrailRenderer : Renderer { }
    public partial class ParticleSystemRenderer : Renderer { }
    public partial class MeshFilter : Component { }
    public partial class Collider : Component { }
    public partial class BoxCollider : Collider { }
    public partial class SphereCollider : Collider { }
    public partial class CapsuleCollider : Collider { }
    public partial class MeshCollider : Collider { }
    public partial class Rigidbody : Component { }
    public partial class Joint : Component { }
    public partial class ConfigurableJoint : Joint { }
    public partial class CharacterJoint : Joint { }
    public partial class Light : Behaviour { }
    public partial class Camera : Behaviour { }
    public partial class Animator : Behaviour { }
    public partial class AudioSource : Behaviour { }
    public partial class ParticleSystem : Component { }
    public partial class ParticleSystemForceField : Behaviour { }
    public partial class LODGroup : Component { }
    public partial class Canvas : Behaviour { }
    public partial class CanvasGroup : Behaviour { }
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class RenderTexture : Texture { }
    public partial class Sprite : Object { }
    public partial class Material : Object { }
    public partial class Shader : Object { }
    public partial class Mesh : Object { }
    public partial class AudioClip : Object { }
    public partial class AnimationClip : Object { }
    public partial class RuntimeAnimatorController : Object { }
    public partial class AnimatorOverrideController : RuntimeAnimatorController { }
    public partial class Font : Object { }
    public partial class TextAsset : Object { }
    public partial class AssetBundle : Object { }
    public partial class MaterialPropertyBlock { }
    public partial class Gradient { }
    public partial class AnimationCurve { }
    public partial class YieldInstruction { }
    public partial class Coroutine : YieldInstruction { }
    public partial class WaitForSeconds : YieldInstruction { }
    public partial class WaitForSecondsRealtime { }
    public partial class WaitForEndOfFrame : YieldInstruction { }
    public partial class WaitForFixedUpdate : YieldInstruction { }
    public partial class WaitUntil { }
    public partial class WaitWhile { }
    public static partial class Mathf { }
    public static partial class Debug { }
    public static partial class Time { }
    public static partial class Physics { }
    public static partial class Input { }
    public static partial class Application { }
    public static partial class Random { }
    public static partial class Resources { }
    public static partial class Screen { }
    public static partial class Graphics { }
    public partial struct Vector2 { }
    public partial struct Vector3 { }
    public partial struct Vector4 { }
    public partial struct Vector2Int { }
    public partial struct Vector3Int { }
    public partial struct Quaternion { }
    public partial struct Matrix4x4 { }
    public partial struct Color { }
    public partial struct Color32 { }
    public partial struct Rect { }
    public partial struct RectInt { }
    public partial struct Bounds { }
    public partial struct Ray { }
    public partial struct RaycastHit { }
    public partial struct LayerMask { }
    public partial struct Keyframe { }
    public partial struct BoneWeight { }
    public partial struct ContactPoint { }
    public partial class Collision { }
    public partial struct GradientColorKey { }
    public partial struct GradientAlphaKey { }
    public partial struct LOD { }
    public partial struct SoftJointLimit { }
    public partial struct SoftJointLimitSpring { }
}
