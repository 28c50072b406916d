// Stand-in for the Unity engine's graphics devices (see SystemInfo).
namespace UnityEngine.Rendering;

public enum GraphicsDeviceType { Direct3D11, Null }
