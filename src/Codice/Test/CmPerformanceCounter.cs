/*
 * Samples a process's working set on a thread-pool thread every `mFrequency` milliseconds, from
 * `Start` until `Stop`, and keeps the peak in bytes. `Start` resets the peak before queuing the
 * sampler. `Stop` only sets a flag, so the sampler exits after its current sleep or sample. A run
 * shorter than one interval, or a null process, reports 0.
 */
using System.Diagnostics;
using System.Threading;

namespace Codice.Test
{
    public class CmPerformanceCounter
    {
        public CmPerformanceCounter ( Process p)
            : this(p, 1000)
        {
        }

        /// <summary>
        /// `frequency` is the sampling interval in milliseconds, and the other constructor uses
        /// 1000.
        /// </summary>
        public CmPerformanceCounter(Process p, int frequency)
        {
            mProcess = p;
            mFrequency = frequency;
        }

        public void Start()
        {
            mCancel = false;
            mMaxWorkingSet = 0;
            ThreadPool.QueueUserWorkItem(StartPerfCount);
        }

        public void Stop()
        {
            mCancel = true;
        }

        /// <summary>
        /// Sleeps before every sample, so nothing is measured during the first interval. The cancel
        /// flag is checked both before and after each sample.
        /// </summary>
        public void StartPerfCount(object state)
        {
            while (true)
            {
                Thread.Sleep(mFrequency);
                if (mCancel)
                    return;

                long workingSet = 0;
                if (mProcess != null)
                    workingSet = GetWorkingSet(mProcess);

                if (workingSet > mMaxWorkingSet)
                {
                    mMaxWorkingSet = workingSet;
                }

                if (mCancel)
                    return;
            }
        }

        private long GetWorkingSet(Process process)
        {
            return process.WorkingSet64;
        }

        private string GetPid(Process process)
        {
            return process.Id.ToString();
        }

        public long GetMaxWorkingSet()
        {
            return mMaxWorkingSet;
        }

        Process mProcess = null;
        int mFrequency = 0;
        bool mCancel = false;

        long mMaxWorkingSet = 0;
    }
}
