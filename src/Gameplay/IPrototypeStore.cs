/*
 * Abstracts reading and writing one PrototypeSave state through a single read/write pair.
 */
namespace HotUpdate.Gameplay
{
    public interface IPrototypeStore
    {
        PrototypeSave Read();
        void Write(PrototypeSave state);
    }
}
