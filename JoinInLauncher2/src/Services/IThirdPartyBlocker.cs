/*
 * Contract for a startup check that decides on a block and reacts to it.
 */
namespace JoinInLauncher2.Services
{
    public interface IThirdPartyBlocker
    {
        public bool IsBlocked();
        public void OnBlock();
    }
}
