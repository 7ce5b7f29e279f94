using System;
using System.Threading;
using System.Collections.Generic;

namespace MelnoDex {
    /// <summary>
    /// Defines a spectrometer that does the spectra acquisition on
    /// a background thread. This allows near simultaneous reading of spectra.
    /// </summary>
    /// <remarks>
    /// <para>When a spectrum has been read by the background thread, it will be
    /// buffered if <see cref="AvailableSpectra"/> reports a non-zero value.
    /// Only use a buffering method that is capable of automatically processing
    /// the events if there are spectra available.</para>
    /// <para>This class is abstract and has to be inherited by another class
    /// to be used (an example implementation is <see cref="SimulatedSpectrometer"/>).
    /// </para>
    /// </remarks>
    /// <seealso cref="CalibratedSpectrometer"/>
    public abstract class ThreadedCalibratedSpectrometer : CalibratedSpectrometer {
        ThreadPriority exposureThreadPriority = ThreadPriority.Normal;

        /// <summary>
        /// Priority that will be used by the exposure thread.
        /// </summary>
        /// <remarks>This property has to be set before <see cref="CalibratedSpectrometer.Open"/> is called.</remarks>
        public ThreadPriority ExposureThreadPriority {
            get { return exposureThreadPriority; }
            set { exposureThreadPriority = value; }
        }

        /// <summary>
        /// Opens device connection and initializes variables. Immediately
        /// starts exposure thread.
        /// </summary>
        public override void Open() {
            // Purge pending data
            lock (spectraQueue) spectraQueue.Clear();
            // Resetting the count keeps the new thread from restarting exposures left over from an
            // earlier session.
            lock (remainingExposuresLock) remainingExposures = 0;

            // Start event thread
            ExposureThread = new Thread(new ParameterizedThreadStart(ExposureThreadLoop));
            // A background thread does not keep the process alive while it waits on idleWaiter.
            ExposureThread.IsBackground = true;
            // The priority is read only here, so a later change to ExposureThreadPriority does not
            // affect a running thread.
            ExposureThread.Priority = exposureThreadPriority;
            // Status is set to Idle and any old request is dropped before Start. Otherwise the new
            // thread could exit at once on Closed or apply a stale request.
            status = SpectrometerStatus.Idle;
            statusChangeRequest = (SpectrometerStatus) (-99);
            // Events are posted to the SynchronizationContext of the thread that called Open. If
            // that thread has none, the argument is null and events are raised on the exposure
            // thread.
            ExposureThread.Start(SynchronizationContext.Current);
        }

        /// <summary>
        /// Closes device connection.
        /// </summary>
        public override void Close() {
            SetStatus(SpectrometerStatus.Closed);
        }

        /// <summary>
        /// Occurs when a spectrum has been read.
        /// </summary>
        public event ExposureFinishedEventHandler ExposureFinished;

        /// <summary>
        /// Raises the event.
        /// </summary>
        /// <param name="Context">A <see cref="SynchronizationContext"/> of a main thread, if not null.
        /// The event will be raised in this context. If no synchronization context is given
        /// (i. e. the argument is <see langword="null"/>), the event will be raised synchronously in
        /// this context.</param>
        /// <remarks>This method will raise <see cref="ExposureFinished"/> events until
        /// <see cref="AvailableSpectra"/> is <c>0</c>
        /// or the status changes to <see cref="SpectrometerStatus.Idle"/>
        /// (e.g. due to a call of <see cref="CancelExposure"/>)
        /// or the first event handler throws an exception in response to the event.</remarks>
        protected virtual void OnExposureFinished(object Context) {
            // Without subscribers, spectra stay queued for GetSpectrumData.
            if (ExposureFinished != null) {
                // One posted call can drain several spectra, so later posted calls may find the
                // queue empty and raise nothing.
                while (AvailableSpectra > 0) {
                    // The dropped flag is reset here so it is reported with exactly one event.
                    bool spectrumDropped = this.spectrumDropped;
                    this.spectrumDropped = false;
                    // Negative status values are treated as device errors. One event with an empty
                    // spectrum is raised, the loop stops, and the queue is left as it is.
                    if (status >= 0) {
                        SpectrumData data;
                        try {
                            data = this.GetSpectrumData();
                        } catch (Exception ex) {
                            // When Context is null this runs on the exposure thread itself, so the
                            // status is written directly. SetStatus would wait up to 500 ms for a
                            // loop that cannot continue until this method returns.
                            if (Context == null)
                                status = SpectrometerStatus.Error;
                            else
                                SetStatus(SpectrometerStatus.Error);
                            exposureThreadException = ex;
                            // After a read failure, handlers get an empty object rather than null.
                            data = new SpectrumData(); // Prevent crash in ExposureFinished handler
                        }
                        ExposureFinished(this, new ExposureFinishedEventArgs(data, spectrumDropped));
                    } else {
                        // Device error
                        SpectrumData data = new SpectrumData();
                        ExposureFinished(this, new ExposureFinishedEventArgs(data, spectrumDropped));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Starts a single spectrum exposure.
        /// </summary>
        /// <remarks>If there are pending spectra to be read, they will be discarded (<see cref="AvailableSpectra"/> will be set to 0).</remarks>
        public override void StartExposure() {
            if (! isOpen) throw new InvalidOperationException("Device connection is closed.");
            // Spectra from earlier exposures are discarded so the next event belongs to this
            // exposure.
            lock (spectraQueue) spectraQueue.Clear();
            spectrumDropped = false;
            if (UseExternalTrigger)
                SetStatus(SpectrometerStatus.WaitingForTrigger);
            else
                SetStatus(SpectrometerStatus.TakingSpectrum);
        }

        /// <summary>
        /// Starts exposures until it is canceled or a given number of spectra has been recorded.
        /// </summary>
        /// <param name="NumExposures">Number of exposures or <c>0</c> for unlimited spectra acquisition.
        /// If this value is negative, |<paramref name="NumExposures"/>| - 1 exposures will be made automatically and then
        /// the device will stay in a ready-to-accept-trigger mode (for values other than -1, -2).</param>
        /// <exception cref="ArgumentException"><paramref name="NumExposures"/> is an illegal value.</exception>
        /// <remarks>Additional spectra can be requested during the exposure with this method and
        /// will be added to the number of remaining exposures.</remarks>
        public virtual void StartExposure(int NumExposures) {
            lock (remainingExposuresLock) {
                // Zero clears the remaining count and returns without starting an exposure.
                if (NumExposures == 0) {
                    remainingExposures = 0;
                        return;
                    }
                if (NumExposures > 0) {
                    // The first exposure is started below, so the count holds only the rest: 5
                    // gives the first exposure plus 4 automatic ones. The previous count is
                    // replaced, not added to.
                    remainingExposures = NumExposures - 1;
                } else if (NumExposures >= -2) {
                    // -1 and -2 are stored unchanged. The loop decrements only positive counts, so
                    // exposures repeat until they are canceled or the count is replaced.
                    remainingExposures = NumExposures;
                } else throw new ArgumentException("Invalid NumExposures value.");
            }
            StartExposure();
        }

        /// <summary>
        /// Cancels an exposure running and removes all spectra to be processed.
        /// </summary>
        public override void CancelExposure() {
            // The queue and count are cleared before the thread goes idle, so it cannot start
            // another automatic exposure after the status change.
            lock (spectraQueue) spectraQueue.Clear();
            lock (remainingExposuresLock) remainingExposures = 0;
            SetStatus(SpectrometerStatus.Idle);
        }

        /// <summary>
        /// Gets the current status of the spectrometer.
        /// </summary>
        public override SpectrometerStatus Status {
            get { return status; }
        }

        /// <summary>
        /// Gets remaining number of exposures.
        /// </summary>
        public virtual int RemainingExposures {
            get {
                int res;
                lock (remainingExposuresLock) res = remainingExposures;
                return res;
            }
        }

        /// <summary>
        /// Gets the number of spectra that have been read but not yet processed.
        /// </summary>
        /// <remarks>In case there are more than one spectrum available, the events will only
        /// be raised after all spectra have been read. If <see cref="CalibratedSpectrometer.AutoProcessEvents"/>
        /// is <see langword="true"/>, this may take longer than expected, when
        /// using a processing method that raises the events automatically (by the way,
        /// you will get a notification that more events follow in the <see cref="ExposureFinishedEventArgs"/>
        /// that are passed to the <see cref="ExposureFinished"/> event).
        /// If you use <see cref="GetSpectrumData"/> to read spectra in such cases,
        /// the remaining number of spectra does <i>not</i> indicate that there
        /// will follow more events until all spectra are read or the acquisition is canceled.</remarks>
        public override int AvailableSpectra {
            get {
                int res;
                lock (spectraQueue) res = spectraQueue.Count;
                return res;
            }
        }

        //..........................................................................

        /// <summary>
        /// Lock object for <see cref="remainingExposures"/>.
        /// </summary>
        protected readonly object remainingExposuresLock = new object();
        /// <summary>
        /// The queue is also its own lock object, and every access goes through lock
        /// (spectraQueue).
        /// </summary>
        protected Queue<SpectrumData> spectraQueue = new Queue<SpectrumData>();
        SpectrometerStatus status = SpectrometerStatus.Closed;
        SpectrometerStatus statusChangeRequest = (SpectrometerStatus) (-99);
        EventWaitHandle idleWaiter = new AutoResetEvent(false);
        EventWaitHandle changeStatusWaiter = new AutoResetEvent(false);
        Thread ExposureThread;

        /// <summary>
        /// Indicates that a spectrum has been dropped since the last event.
        /// </summary>
        protected bool spectrumDropped;

        /// <summary>
        /// This is for DAPs to access current settings sent via <see cref="StartExposure(Int32)"/>.
        /// </summary>
        protected int remainingExposures = 0;

        /// <summary>
        /// Exception that occurred in exposure thread.
        /// </summary>
        protected Exception exposureThreadException = null;

        /// <summary>
        /// Method to start exposure of a single spectrum.
        /// </summary>
        /// <param name="UseTrigger">If <see langword="true"/>, use external trigger.</param>
        protected abstract void threadStartExposure(bool UseTrigger);

        /// <summary>
        /// Method to cancel the acquition of a spectrum.
        /// </summary>
        protected abstract void threadCancelExposure();

        /// <summary>
        /// Method to check the hardware status and read spectra data if available.
        /// </summary>
        /// <param name="NewSpectrumAvailable">Is <see langword="true"/> in case a new spectrum has been read and
        /// the exposure thread should raise an exposure finished event,
        /// otherwise <see langword="false"/>.</param>
        /// <param name="CanSleep">Is <see langword="true"/> if the background thread can sleep for some time or
        /// <see langword="false"/> if it should immediately call this method
        /// again.</param>
        /// <returns>The hardware status.</returns>
        /// <remarks>This method should not use <see cref="CalibratedSpectrometer.GetSpectrumData"/>
        /// nor other methods that process the read spectrum but store the spectrum in the queue
        /// and get it from there when needed.</remarks>
        protected abstract SpectrometerStatus threadReadStatusAndData(out bool NewSpectrumAvailable,
                                                                      out bool CanSleep);


        /// <summary>
        /// Buffer to store spectra data.
        /// </summary>
        protected float[] threadSpecBuffer;

        /// <summary>
        /// The exposure time that was set prior to
        /// starting the current exposure.
        /// </summary>
        protected float threadExposureTime;

        /// <summary>
        /// Indicator that Status is changed manually.
        /// </summary>
        /// <param name="Value">Requested status value.</param>
        protected void SetStatus(SpectrometerStatus Value) {
            // Requesting the current status returns at once, so Close on a closed device does
            // nothing, but a new exposure restarts a running one in the same mode. Any other
            // request on a closed device throws.
            if (Value != this.status || Value == SpectrometerStatus.TakingSpectrum ||
                    Value == SpectrometerStatus.WaitingForTrigger) {
                if (this.status == SpectrometerStatus.Closed)
                    throw new InvalidOperationException("Exposure thread is already closed.");
                statusChangeRequest = Value;
                // Only an idle thread blocks on idleWaiter. In any other state it polls every
                // millisecond and picks up the request by itself.
                if (status == SpectrometerStatus.Idle)
                    idleWaiter.Set();  // raise exposure thread from sleep

                // Both waits time out after 500 ms. If the exposure thread is busy for longer,
                // this returns before the requested status has been applied.
                changeStatusWaiter.WaitOne(500); // wait until status has been changed
                if (Value == SpectrometerStatus.Closed && this.ExposureThread != null)
                    ExposureThread.Join(500);
            }
        }

        /// <summary>
        /// Last number of averages for current exposure.
        /// </summary>
        protected int threadAveraging = 1;

        /// <summary>
        /// Loop function for exposure worker.
        /// </summary>
        /// <param name="mainContext">The <see cref="SynchronizationContext"/> of main thread.</param>
        protected virtual void ExposureThreadLoop(object mainContext) {
            bool externalTrigger = false;

            while (true) {
                bool newSpectrumAvailable;
                bool canSleep = true;
                try {
                    // The value -99 means that no change is requested. A pending request is
                    // applied at the start of every pass, before the hardware is polled.
                    if (statusChangeRequest != (SpectrometerStatus) (-99)) {
                        // A running exposure is canceled before any request is applied, including
                        // a restart in the same mode.
                        if (status == SpectrometerStatus.WaitingForTrigger ||
                                status == SpectrometerStatus.TakingSpectrum) {
                            threadCancelExposure();
                        }
                        switch (statusChangeRequest) {
                            case SpectrometerStatus.WaitingForTrigger:
                                threadStartExposure(true);
                                status = SpectrometerStatus.WaitingForTrigger;
                                externalTrigger = true;
                                break;
                            case SpectrometerStatus.TakingSpectrum:
                                threadStartExposure(false);
                                status = SpectrometerStatus.TakingSpectrum;
                                externalTrigger = false;
                                break;
                            // Idle, Closed, Error and any other value are taken over as they are,
                            // without touching the hardware.
                            default:
                                status = statusChangeRequest;
                                break;  // Otherwise, set status to desired status or
                        }           // don't change anything if requested status is unknown.
                        // The request is cleared before signaling, so the released caller sees it
                        // as consumed.
                        statusChangeRequest = (SpectrometerStatus) (-99);
                        changeStatusWaiter.Set();  // Raise function that is waiting via SetStatus.

                    }
                    // The thread ends only after it has acknowledged the Closed request. This
                    // releases the wait in SetStatus so the following Join can succeed.
                    if (status == SpectrometerStatus.Closed) break;

                    // In negative states the hardware is not polled, and the thread waits for a
                    // new request.
                    if (status >= 0) {
                        status = threadReadStatusAndData(out newSpectrumAvailable, out canSleep);
                        if (newSpectrumAvailable) {
                            bool startNewExposure = false;
                            lock (remainingExposuresLock) {
                                // An automatic restart happens only when the subclass reports Idle
                                // after delivering a spectrum.
                                if (status == SpectrometerStatus.Idle &&
                                    remainingExposures != 0) {
                                    if (remainingExposures > 0)
                                        remainingExposures--;
                                    startNewExposure = true;
                                }
                            }
                            // The next exposure starts before the events are raised, so
                            // acquisition goes on while handlers process the current spectrum.
                            if (startNewExposure) {
                                // The trigger mode is kept from the last explicit start, so
                                // repeated exposures use the same mode.
                                status = externalTrigger
                                             ? SpectrometerStatus.WaitingForTrigger
                                             : SpectrometerStatus.TakingSpectrum;
                                threadStartExposure(externalTrigger);
                            }
                            // Without a context the handlers run on this thread. No status request
                            // is processed until they return.
                            if (mainContext == null)
                                OnExposureFinished(null);
                            else
                                ((SynchronizationContext) mainContext).Post(
                                    new SendOrPostCallback(OnExposureFinished), mainContext);
                        }
                    }
                } catch (Exception ex) {
                    // Any exception from the subclass puts the device into Error, and
                    // GetSpectrumData rethrows it from then on.
                    exposureThreadException = ex;
                    status = SpectrometerStatus.Error;
                    // A handler that throws again here would end the process; the first
                    // exception is kept for GetSpectrumData.
                    if (mainContext == null)
                        try { OnExposureFinished(null); } catch (Exception) { }
                    else
                        ((SynchronizationContext) mainContext).Post(new SendOrPostCallback(OnExposureFinished), mainContext);
                    // If the failure happened while a request was being applied, the waiting
                    // SetStatus caller is released instead of running into its timeout.
                    if (statusChangeRequest != (SpectrometerStatus) (-99)) {
                        statusChangeRequest = (SpectrometerStatus) (-99);
                        changeStatusWaiter.Set();
                    }
                }

                // The thread blocks indefinitely only when it is idle with nothing requested. In
                // every other state, including Error, it polls every millisecond.
                if (status == SpectrometerStatus.Idle && statusChangeRequest == (SpectrometerStatus) (-99) &&
                        canSleep)
                    idleWaiter.WaitOne(); // sleep until status is changed
                else
                    Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Gets the processed data the spectrometer object believes corresponds to the pixel values.
        /// </summary>
        /// <returns>A <see cref="SpectrumData"/> object.</returns>
        /// <seealso cref="AvailableSpectra"/>
        /// <remarks>This method returns a spectrum that has been
        /// read and buffered. <see cref="AvailableSpectra"/> will decrease by one.</remarks>
        public override SpectrumData GetSpectrumData() {
            // In Error state the stored exception is rethrown and the queue is left untouched.
            if (Status == SpectrometerStatus.Error)
                throw exposureThreadException ?? new InvalidOperationException("The spectrometer reported an error.");
            lock (spectraQueue) {
                if (spectraQueue.Count == 0)
                    throw new InvalidOperationException("No data to read.");
                // Only the dequeue is locked. Processing in the base class runs outside the lock,
                // so the exposure thread can keep enqueuing.
                currentSpectrum = spectraQueue.Dequeue();
            }
            return base.GetSpectrumData();
        }
    }

    /// <summary>
    /// Provides data of <see cref="ThreadedCalibratedSpectrometer.ExposureFinished"/>.
    /// </summary>
    public class ExposureFinishedEventArgs : EventArgs {
        SpectrumData spectrumData;
        bool spectrumDropped;

        /// <summary>
        /// Constructs a new <see cref="ExposureFinishedEventArgs"/> class with
        /// the given parameters.
        /// </summary>
        /// <param name="SpectrumData">The data of the spectrum that has been read.</param>
        /// <param name="SpectrumDropped">Shows whether the buffer was cleared of
        /// oldest spectra or if this one has been dropped because the buffer was full.</param>
        public ExposureFinishedEventArgs(SpectrumData SpectrumData, bool SpectrumDropped) {
            spectrumData = SpectrumData;
            spectrumDropped = SpectrumDropped;
        }

        /// <summary>
        /// The data of the spectrum that has been read or <see langword="null"/> in case of an error.
        /// </summary>
        /// <remarks>If the spectrometer stopped spectra acquisition due to an error, an empty
        /// <see cref="SpectrumData"/> object will be provided. Possible reasons are that a device was
        /// inadvertently disconnected or the exposure schedule was messed up by
        /// the driver because the device wasn't able to cope with it.</remarks>
        public SpectrumData SpectrumData {
            get { return spectrumData; }
        }

        /// <summary>
        /// Shows whether the buffer was cleared of
        /// oldest spectra or if this one has been dropped because the buffer was full.
        /// </summary>
        /// <remarks>This situation is currently not considered a serious error condition,
        /// because the spectrometer has a limited buffer size and you will probably
        /// be unaffected as long as you don't need all spectrum data sets.</remarks>
        public bool SpectrumDropped {
            get { return spectrumDropped; }
        }
    }

    /// <summary>
    /// Provides data about a spectrum.
    /// </summary>
    public class SpectrumData {
        /// <summary>
        /// Raw spectra data.
        /// </summary>
        public float[] Spectrum;

        /// <summary>
        /// Time used for exposure.
        /// </summary>
        public float ExposureTime;

        /// <summary>
        /// Timestamp at time of spectrum record start.
        /// </summary>
        public DateTime TimeStamp;

        /// <summary>
        /// Processing steps applied to raw data.
        /// </summary>
        public SpectrometerProcessing AppliedProcessingSteps;

        /// <summary>
        /// Number of spectra remaining in hardware buffer.
        /// If spectra acquisition has stopped or your device doesn't use
        /// a hardware buffer, the value is <c>0</c>.
        /// </summary>
        public int BufferCount;

        /// <summary>
        /// Number of spectra that were averaged.
        /// </summary>
        /// <remarks>If greater than <c>1</c>, the data has already been normalized.</remarks>
        public int Averaging = 1;

        /// <summary>
        /// Fill level of hardware buffer per mill between <c>0</c>
        /// and <c>1</c>, or <c>-1</c> if unknown.
        /// </summary>
        public float LoadLevel = -1;

        /// <summary>
        /// The chip temperature in °C, or <c>-300</c> if unknown.
        /// </summary>
        public float Temperature = -300f;


        /// <summary>
        /// The saturation value for this spectrum, independent of the true acquired bit resolution and data shifting
        /// performed for any delay of the acquired spectrum.
        /// </summary>
        public float SaturationValue = -1;
    }
}
