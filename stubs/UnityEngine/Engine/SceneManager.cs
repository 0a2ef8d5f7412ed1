// Stand-in for the Unity engine (UnityEngine.SceneManagement): plain.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
