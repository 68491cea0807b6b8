/*
 * Contract for the listener: call Initialize with the checker path first, then StartListener, and
 * Cleanup last.
 */
namespace Siemens.MC.Drives.Common.StartdriveIntegrityWatcher
{
    public interface IIntegrityListenerService
    {
        void Initialize(string integrityCheckerPath);
        void StartListener();
        void Cleanup();
    }
}
