// Stand-in of the engine's UI event system, written from the plug-in's callers (not the real engine).
// The plug-in finds it by type name and only toggles `enabled` while its own screens are open.
namespace UnityEngine.EventSystems
{
    public partial class EventSystem : Behaviour
    {
    }
}
