// Stand-in for Unity's UnityEngine.EventSystems: an event system and its input modules. There is no
// UI to send input to, so their updates do nothing here.
using System.Runtime.CompilerServices;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Update() { }
    }

    public class BaseInputModule : Behaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void DeactivateModule() { }
    }
}
