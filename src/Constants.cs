/*
 * Names shared between processes: the GUID strings name the mutexes and events that the listener
 * creates or opens, and the last two are resource keys for the localized error texts.
 */
namespace Siemens.MC.Drives.Common.StartdriveIntegrityWatcher
{
    static class Constants
    {
        internal const string StartdriveMutexGUID = "7364DDF6-B3B9-439D-A1C8-E1BF0BBAD249";
        internal const string IntegrityMutexGUID = "59FC3CB7-A383-420D-9E1F-DC4AC020B8FD";
        internal const string FileIntegrityFailedEventName = "CCE053F2-0305-4C80-ADBC-299CF263CAAC";
        internal const string TiaIntegrityFailedEventName = "7F0EA7E6-66E5-4808-AFE7-6E5EBD0CDC5C";
        internal const string MonitoringServiceStopped = "MonitoringServiceStopped";
        internal const string IntegrityViolatedMessage = "IntegrityViolatedMessage";
    }
}
