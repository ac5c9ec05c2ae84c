// Stand-in of the scene-reference package's SceneReference (a scene named by its Name), written from the plug-in's
// callers (not the real package).
namespace Eflatun.SceneReference
{
    public partial class SceneReference
    {
        readonly string name;
        public SceneReference(string name) { this.name = name ?? ""; }
        public string Name => name;
        public override string ToString() => name;
    }
}
