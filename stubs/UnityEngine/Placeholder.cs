// Stand-in for the Unity engine (UnityEngine.dll and its modules): plain, real behaviour, no rendering.
namespace UnityEngine { }
