/*
 * Estimates download speed in bytes per second from repeated cumulative byte totals. The first
 * call only records a baseline and returns 0. Later samples taken at least 0.25 s apart are
 * smoothed exponentially. Closer samples, or a total lower than the stored one, return the
 * previous speed without changing state.
 */
using System;

namespace RalleVex.Core.Services;

internal sealed class DownloadProgressTracker
{
    private long _lastTotalBytes;
    private DateTime _lastSampleUtc;
    private double _lastSpeed;

    public double SampleSpeed(long totalBytes)
    {
        DateTime now = DateTime.UtcNow;
        if (_lastSampleUtc == default)
        {
            _lastSampleUtc = now;
            _lastTotalBytes = totalBytes;
            return 0;
        }

        double elapsed = (now - _lastSampleUtc).TotalSeconds;
        if (elapsed >= 0.25 && totalBytes >= _lastTotalBytes)
        {
            double rawSpeed = (totalBytes - _lastTotalBytes) / elapsed;
            // Smoothing keeps 65% of the old speed. For example, an old speed of 1000 B/s and a
            // raw speed of 2000 B/s give 650 + 700 = 1350 B/s. While the stored speed is 0, the
            // raw value is taken as it is.
            _lastSpeed = _lastSpeed > 0
                ? (_lastSpeed * 0.65) + (rawSpeed * 0.35)
                : rawSpeed;
            _lastTotalBytes = totalBytes;
            _lastSampleUtc = now;
        }

        return _lastSpeed;
    }
}
