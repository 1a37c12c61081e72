/*
 * Contract for objects that can be told to die and report whether dying.
 */
namespace Common.App
{
    public interface IKillable
    {
        bool IsDying { get; }
        void Die();
    }
}
