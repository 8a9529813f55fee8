/*
 * Defines two kinds of queued notification, a malware detection and an APC event, each carrying
 * its data and the function that processes it. NotificationType is fixed per class, so a consumer
 * can switch on it and cast the item to the matching class.
 */
using System;
using AviraLib;

namespace Engine.Win.ipc.Antivirus
{
    public interface INotifyQueueItem
    {
        NotifyQueueItemType NotificationType { get; }
        /// <summary>
        /// Takes the item itself and a callbacks object, so one function can serve many items.
        /// </summary>
        Action<INotifyQueueItem, IAntivirusServiceCallbacks> ProcessingFunc { get; }
    }

    public enum NotifyQueueItemType
    {
        MalwareFound,
        ApcEvent
    }

    public class MalwareFoundNotifyQueueItem : INotifyQueueItem
    {
        public MalwareFoundNotifyQueueItem(ScanItemFoundArgs args, PELSAREXScanAction action, Action<INotifyQueueItem, IAntivirusServiceCallbacks> func)
        {
            Args = args;
            Action = action;
            ProcessingFunc = func;
        }

        public NotifyQueueItemType NotificationType => NotifyQueueItemType.MalwareFound;
        public Action<INotifyQueueItem, IAntivirusServiceCallbacks> ProcessingFunc { get; }
        public ScanItemFoundArgs Args { get; }
        /// <summary>
        /// The scan action stored with the detection, fixed at construction.
        /// </summary>
        public PELSAREXScanAction Action { get; }
    }

    public class ApcEventNotifyQueueItem : INotifyQueueItem
    {
        public ApcEventNotifyQueueItem(ApcScanData scanData, Action<INotifyQueueItem, IAntivirusServiceCallbacks> func)
        {
            ScanData = scanData;
            ProcessingFunc = func;
        }

        public NotifyQueueItemType NotificationType => NotifyQueueItemType.ApcEvent;
        public Action<INotifyQueueItem, IAntivirusServiceCallbacks> ProcessingFunc { get; }
        public ApcScanData ScanData { get; }
    }
}
