// Stand-in for UnityEngine.Animator: only the speed its animations play at, 1 being their own pace.
// Nothing is animated; the game stand-in's CharacterAnimEvent times a swing by this speed.
namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public float speed = 1f;
    }
}
