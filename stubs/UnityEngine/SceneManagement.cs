// Stand-in for the Unity engine (headless): the UnityEngine.SceneManagement namespace (src only imports it).
namespace UnityEngine.SceneManagement
{
    internal static class SceneManager { }
}
