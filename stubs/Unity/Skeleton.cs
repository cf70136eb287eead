// A stand-in for the Unity API: skeleton declarations, to be moved into the area files.
using System;
namespace UnityEngine
{
    public partial struct Vector2 { }
    public partial struct Vector2Int { }
    public partial struct Vector3 { }
    public partial struct Vector4 { }
    public partial struct Quaternion { }
    public partial struct Matrix4x4 { }
    public partial struct Color { }
    public partial struct Rect { }
    public partial struct Bounds { }
    public static partial class Mathf { }
    public static partial class Random { }

    public partial class Object { }
    public partial class GameObject : Object { }
    public partial class Component : Object { }
    public partial class Transform : Component { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public partial class Coroutine { }
    public partial class AsyncOperation { }
    public partial class YieldInstruction { }
    public static partial class Time { }
    public static partial class Application { }
    public static partial class Debug { }
    public static partial class JsonUtility { }
    public static partial class Resources { }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    public partial class RuntimeInitializeOnLoadMethodAttribute : Attribute { public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType t) { } }
    public partial class TooltipAttribute : Attribute { public TooltipAttribute(string t) { } }
    public partial class HeaderAttribute : Attribute { public HeaderAttribute(string t) { } }
    public partial class RangeAttribute : Attribute { public RangeAttribute(float a, float b) { } }
    public partial class AddComponentMenuAttribute : Attribute { public AddComponentMenuAttribute(string t) { } }
    public partial class DefaultExecutionOrderAttribute : Attribute { public DefaultExecutionOrderAttribute(int o) { } }
    public partial class RequireComponentAttribute : Attribute { public RequireComponentAttribute(Type a, Type b = null) { } }

    public partial class Collider : Component { }
    public partial class BoxCollider : Collider { }
    public partial class SphereCollider : Collider { }
    public partial class CapsuleCollider : Collider { }
    public partial struct RaycastHit { }
    public partial struct LayerMask { }
    public static partial class Physics { }

    public partial class Camera : Behaviour { }
    public partial class Renderer : Component { }
    public partial class MeshRenderer : Renderer { }
    public partial class MeshFilter : Component { }
    public partial class Mesh : Object { }
    public partial class Material : Object { }
    public partial class MaterialPropertyBlock { }
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class RenderTexture : Texture { }
    public partial class Sprite : Object { }
    public partial class AudioClip : Object { }
    public partial class AudioSource : Behaviour { }

    public partial class RectTransform : Transform { }
    public partial class Canvas : Behaviour { }
    public partial class CanvasGroup : Behaviour { }
}
namespace UnityEngine.Video { public partial class VideoPlayer : Behaviour { } }
namespace UnityEngine.Events { public delegate void UnityAction(); }
namespace UnityEngine.UI
{
    public partial class Graphic : UnityEngine.EventSystems.UIBehaviour { }
    public partial class Image : Graphic { }
    public partial class RawImage : Graphic { }
    public partial class Selectable : UnityEngine.EventSystems.UIBehaviour { }
    public partial class Button : Selectable { }
    public partial class Toggle : Selectable { }
}
namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { }
    public partial class EventSystem : UIBehaviour { }
    public partial class BaseEventData { }
    public partial class PointerEventData : BaseEventData { }
    public partial interface IEventSystemHandler { }
    public partial interface ISelectHandler : IEventSystemHandler { }
    public partial interface IDeselectHandler : IEventSystemHandler { }
    public partial interface IPointerDownHandler : IEventSystemHandler { }
    public partial interface IPointerUpHandler : IEventSystemHandler { }
    public partial interface IPointerEnterHandler : IEventSystemHandler { }
    public partial interface IPointerExitHandler : IEventSystemHandler { }
}
namespace UnityEngine.InputSystem
{
    public partial class InputAction { }
    public partial class InputActionMap { }
    public partial class InputActionAsset : ScriptableObject { }
    public partial class InputActionReference : ScriptableObject { }
    public partial class InputDevice { }
    public partial class Keyboard : InputDevice { }
    public partial class Mouse : InputDevice { }
    public partial class Gamepad : InputDevice { }
}
namespace UnityEngine { public partial class ScriptableObject : Object { } }
namespace UnityEngine.InputSystem.Controls { public partial class ButtonControl { } }
namespace TMPro
{
    public partial class TMP_Text : UnityEngine.UI.Graphic { }
    public partial class TMP_FontAsset : UnityEngine.Object { }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, Midline, MidlineLeft, MidlineRight, Baseline, Justified, Flush }
}
namespace Unity.Cinemachine
{
    public partial struct CameraState { }
    public partial struct CinemachineBlendDefinition { }
    public partial class CinemachineBrain : UnityEngine.MonoBehaviour { }
    public partial class CinemachineVirtualCameraBase : UnityEngine.MonoBehaviour { }
    public partial class CinemachineCamera : CinemachineVirtualCameraBase { }
    public static partial class CinemachineCore { public enum Stage { Body, Aim, Noise, Finalize } }
    public partial class CinemachineExtension : UnityEngine.MonoBehaviour { protected virtual void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime) { } }
    public partial class CinemachineInputAxisController : UnityEngine.MonoBehaviour { }
    public partial class CinemachineOrbitalFollow : UnityEngine.MonoBehaviour { }
}
namespace UnityEngine.SceneManagement { public static partial class SceneManager { } }
namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly } }
