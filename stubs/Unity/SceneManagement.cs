// Stand-in for the UnityEngine.SceneManagement namespace: the plug-in only names it, so it holds
// SceneManager with none of its members.
namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager { }
}
