/*
 * Keeps running byte and file totals for a download, updated with Interlocked so several threads
 * can call it, and sends a snapshot through the IProgress callback after each byte or file update.
 * Each snapshot has a percentage, a speed in B/s, KB/s or MB/s, a completed/total file count and a
 * remaining-time estimate. Speed is averaged over all time since construction, when the stopwatch
 * starts.
 */
using System;

public class DownloadProgressTracker
{
    private long _totalBytes;
    private long _downloadedBytes;
    private int _totalFiles;
    private int _completedFiles;
    private int _failedDownloads;
    private readonly System.Diagnostics.Stopwatch _sw;
    private readonly IProgress<(int percentage, long downloadedBytes, long totalBytes, string speed, string steps, string remaining)> _progress;
    private readonly bool _totalBytesUnknown;

    public DownloadProgressTracker(long totalBytes, int totalFiles, IProgress<(int, long, long, string, string, string)> progress)
    {
        _totalBytes = totalBytes > 0 ? totalBytes : 1; // 0으로 나누기 방지 및 미확인 상태 처리
        // With an unknown total, percentage stays 0 and remaining time shows dashes.
        _totalBytesUnknown = totalBytes <= 0;
        _totalFiles = totalFiles;
        _sw = System.Diagnostics.Stopwatch.StartNew();
        _progress = progress;
    }

    public void UpdateProgress(long bytes)
    {
        System.Threading.Interlocked.Add(ref _downloadedBytes, bytes);
        ReportProgress();
    }

    public void CompleteFile()
    {
        System.Threading.Interlocked.Increment(ref _completedFiles);
        ReportProgress();
    }

    public void MarkAsFailed()
    {
        System.Threading.Interlocked.Increment(ref _failedDownloads);
    }

    private void ReportProgress()
    {
        // For example, 512 of 2048 bytes gives 25. The cast truncates, so 99.9 reports 99.
        int percentage = _totalBytesUnknown ? 0 : (int)((_downloadedBytes / (double)_totalBytes) * 100);
        long downloadedBytes = _downloadedBytes;

        var (speedStr, rawSpeed) = CalculateSpeed();
        string remainingStr = CalculateRemainingTime(rawSpeed);
        string stepsStr = $"{_completedFiles}/{_totalFiles}";

        _progress?.Report((percentage, downloadedBytes, _totalBytes, speedStr, stepsStr, remainingStr));
    }

    private (string speedStr, double rawSpeed) CalculateSpeed()
    {
        double elapsedSeconds = _sw.Elapsed.TotalSeconds;
        // Below 0.1 s a tiny divisor would inflate the average, so speed is zero, which also makes
        // remaining time show dashes.
        if (elapsedSeconds < 0.1) return ("0 B/s", 0);

        double bps = _downloadedBytes / elapsedSeconds;

        // For example, 3,145,728 bytes in 2 s is 1,572,864 B/s, shown as "1.5 MB/s".
        if (bps >= 1024 * 1024) return ($"{(bps / (1024.0 * 1024.0)):F1} MB/s", bps);
        if (bps >= 1024) return ($"{(bps / 1024.0):F1} KB/s", bps);
        return ($"{bps:F1} B/s", bps);
    }

    private string CalculateRemainingTime(double speedBps)
    {
        if (_totalBytesUnknown || speedBps <= 0) return "--:--:--";
        long remainingBytes = _totalBytes - _downloadedBytes;
        if (remainingBytes <= 0) return "00:00:00";

        // For example, 1,000,000 bytes left at 50,000 B/s gives 20 s, shown as "00:00:20".
        double remainingSeconds = remainingBytes / speedBps;
        return FormatTime(remainingSeconds);
    }

    private static string FormatTime(double seconds)
    {
        var ts = System.TimeSpan.FromSeconds(seconds);
        // Flooring TotalHours lets 27 hours 5 minutes show as "27:05:00" instead of wrapping at a
        // day.
        int totalHours = (int)System.Math.Floor(ts.TotalHours);
        // .ToString("hh:mm:ss") 대신 수동 조합 사용하여 정확한 시간 표시
        return $"{totalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}";
    }
}
