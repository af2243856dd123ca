/*
 * Runs an action once, after calls to Launch have stopped for a given interval, using a WinForms
 * Timer so the action runs on the UI thread. Each Launch bumps _version and starts its own
 * one-shot timer that captures that version. CancelSchedule and Dispose also bump _version, so any
 * timer still pending finds a mismatch and skips the action.
 */
using System;
using System.Windows.Forms;

namespace FastImageSelector
{
    internal class Debouncer : IDisposable
    {
        private readonly Action _action;
        private readonly int _interval;
        private long _version;

        public Debouncer(Action action, int interval)
        {
            _action   = action;
            _interval = interval;
        }

        public bool IsScheduled { get; private set; }

        public void CancelSchedule()
        {
            _version++;
            IsScheduled = false;
        }

        public void Dispose()
        {
            _version++;
        }

        public void Launch()
        {
            long version = _version + 1;

            _version = version;

            IsScheduled = true;

            var timer = new Timer
            {
                Interval = _interval,
                Enabled  = true,
            };

            timer.Tick += (_, _) =>
            {
                timer.Stop();

                // Only the timer from the latest Launch passes this check. Earlier timers still
                // tick once and stop. IsScheduled is cleared only after the action runs.
                if (_version == version)
                {
                    _action();

                    IsScheduled = false;
                }
            };
        }
    }
}
