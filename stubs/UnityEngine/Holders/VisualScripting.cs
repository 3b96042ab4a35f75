// Stand-in for Unity Visual Scripting: the IInitializable interface the game's components implement.
namespace Unity.VisualScripting
{
    public interface IInitializable
    {
        void Initialize();
    }
}
