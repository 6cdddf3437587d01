/*
 * Base for an operation on one catalog item: it moves through the States values, reports progress,
 * and ends as either a success or an error. Subclasses drive it through Run, SetProgress,
 * StopWithError and CompletedSuccessfully. The Status setter turns each real state change into two
 * notifications, and on Finished it hands the operation to CatalogManager.OperationCompleted.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ValroVan
{
    public abstract class CatalogOperation
    {
        /// <summary>
        /// Initializing is the first member, so it is the value _status holds before anything
        /// assigns it.
        /// </summary>
        public enum States {Initializing, Ready, Starting, RunningStoppable, RunningUnstoppable, Finished}

        public readonly string CatalogItemId;
        public readonly CatalogItem Item;

        States _status;
        public States Status
        {
            get { return _status; }
            protected set
            {
                if (_status == value)
                    return;

                var oldValue = _status;

                _status = value;

                // The only change kept silent is Initializing to Ready, which a subclass
                // constructor makes before the operation is queued; every other change sends both
                // messages.
                if (oldValue != States.Initializing || value != States.Ready)
                {
                    Notifications.SendMessage(Notifications.Message.CatalogItemStatusChanged, Item.Id, Notifications.MessageParameters.Empty);
                    Notifications.SendMessage(Notifications.Message.CatalogOperationStatusChanged, this, Notifications.MessageParameters.Empty);
                }

                if (value == States.Finished)
                    CatalogManager.OperationCompleted(this);
            }
        }

        double _progress;
        public double Progress
        {
            get
            {
                // A NaN reads as 0, for example the 0/0 a download with zero total bytes would
                // produce.
                if (double.IsNaN(_progress))
                    return 0;
                return _progress;
            }
        }

        string _progressMessage = " "; // Created a space so that it still shows at least a few pixels of the progress text.
        public string ProgressMessage
        {
            get { return _progressMessage; }
        }

        public bool Success { get; protected set; }

        public bool OpenAutomatically { get; set; }

        public string ErrorMessage { get; protected set; } = "";
        public abstract string ErrorTitle { get; }

        public bool Stoppable
        {
            get { return Status == States.Ready || Status == States.RunningStoppable; }
        }

        /// <summary>
        /// Device.OnPlatform takes the iOS, Android and Windows Phone values in that order, so
        /// frequent progress notifications are at least 25, 500 or 250 ms apart.
        /// </summary>
        readonly long _minMillisecsBetweenNotifications = Device.OnPlatform<long>(25, 500, 250);
        long _lastFrequentProgressNotificationSent;
        public abstract ulong RequiredBytes { get; }

        protected CatalogOperation(CatalogItem item)
        {
            Item = item;
            CatalogItemId = item.Id;
        }

        public void WasAddedToQueue()
        {
            OnAddedToQueue();
        }

        protected abstract void OnAddedToQueue();

        public virtual void Run()
        {
            Status = States.Starting;
        }

        protected void SetProgress(double progress, string progressMessage = null, bool frequent = false)
        {
            _progress = progress;
            // A null or empty message keeps the previous text, so SetProgress(1.0, "") changes
            // only the fraction.
            if (!string.IsNullOrEmpty(progressMessage))
                _progressMessage = progressMessage;

            // Non-frequent calls always notify and leave the timer untouched. Frequent ones need
            // strictly more than the gap: on Android, if one passes at 1000 ms and reports then
            // arrive every 100 ms, the next to pass is at 1600 ms.
            if (!frequent || (App.ElapsedMilliseconds - _lastFrequentProgressNotificationSent) > _minMillisecsBetweenNotifications)
            {
                if (frequent)
                    _lastFrequentProgressNotificationSent = App.ElapsedMilliseconds;
                Notifications.SendMessage(Notifications.Message.CatalogOperationProgressChanged, this, Notifications.MessageParameters.Empty);
            }
        }

        /// <summary>
        /// Only a stoppable operation (ready or running stoppable) may stop; subclasses do the actual cancelling.
        /// </summary>
        public virtual bool TryStop()
        {
            return Stoppable;
        }

        protected virtual void StopWithError(string errorMessage, string errorTitle = null)
        {
            Success = false;
            ErrorMessage = errorMessage;
            // Success and ErrorMessage are set before Status, so they are already in place when
            // the change is announced and OperationCompleted receives the operation.
            Status = States.Finished;

            Analytics.Current.TrackError(new ApplicationException("CatalogOperation.StopWithError: " + errorTitle + " " + errorMessage), new Dictionary<string, string>() { {"itemId", Item?.Id ?? "<unknown>" }, {"sku", Item?.Sku ?? "<unknown>"}, { "format", Item?.PayloadFormat ?? "<unknown>" } });
        }

        protected virtual void CompletedSuccessfully()
        {
            Success = true;
            ErrorMessage = "";
            Status = States.Finished;
        }
    }
}
