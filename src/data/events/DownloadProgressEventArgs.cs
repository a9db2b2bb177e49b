/*
 * Immutable event payload holding a download's progress as a long percentage, set once in the
 * constructor.
 */
using System;

namespace Launcher.data.events
{
    internal class DownloadProgressEventArgs : EventArgs
    {
        private readonly long _progressPercent;

        public DownloadProgressEventArgs(long progressPercent)
        {
            _progressPercent = progressPercent;
        }

        public long ProgressPercent
        {
            get { return _progressPercent; }
        }
    }
}
