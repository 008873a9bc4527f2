/*
 * Turns byte counts and timings into the percentages, units and text shown while downloading.
 * Compute scales a byte count against Globals.FullSize and clamps the result to 0–100. The Format
 * methods pick a unit by threshold and return a dash for values they cannot show.
 */
using System;
using System.Diagnostics;

namespace Patcher.Source_files
{
    static class Computer
    {
        public static long Compute(long size)
        {
            if (Globals.FullSize <= 0)
                return 0;
            // For example, 512 of 2048 bytes gives 512*100/2048 = 25. Integer division truncates,
            // so 2047 of 2048 shows 99 until the last byte arrives.
            long percentage = size * 100 / Globals.FullSize;
            if (percentage < 0)
                return 0;
            if (percentage > 100)
                return 100;
            return percentage;
        }

        public static double ComputeDownloadSize(double size)
        {
            return size / 1024 / 1024;
        }

        public static double ComputeDownloadSpeed(double size, Stopwatch stopwatch)
        {
            if (stopwatch == null || stopwatch.Elapsed.TotalSeconds <= 0)
                return 0;
            // Returns kilobytes per second: 2097152 bytes over 4 seconds gives 2048/4 = 512.
            return (size / 1024) / stopwatch.Elapsed.TotalSeconds;
        }

        public static string FormatDownloadSpeed(double speedKilobytesPerSecond)
        {
            if (double.IsNaN(speedKilobytesPerSecond) || double.IsInfinity(speedKilobytesPerSecond) || speedKilobytesPerSecond <= 0)
                return "—";

            // At 1536 KB/s this shows 1.50 MB/s; below 1024 it shows whole kilobytes.
            if (speedKilobytesPerSecond >= 1024)
                return (speedKilobytesPerSecond / 1024).ToString("0.00") + " MB/s";
            return speedKilobytesPerSecond.ToString("0") + " KB/s";
        }

        public static string FormatBytes(long bytes)
        {
            if (bytes < 0)
                bytes = 0;

            double value = bytes;
            if (value >= 1024.0 * 1024.0 * 1024.0)
                return (value / 1024.0 / 1024.0 / 1024.0).ToString("0.00") + " GB";
            if (value >= 1024.0 * 1024.0)
                return (value / 1024.0 / 1024.0).ToString("0.00") + " MB";
            if (value >= 1024.0)
                return (value / 1024.0).ToString("0") + " KB";
            return bytes.ToString() + " B";
        }

        public static string FormatRemainingTime(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
                return "—";

            TimeSpan time = TimeSpan.FromSeconds(seconds);
            // Unit words depend only on whether the current language is English; every other
            // language gets the non-English words.
            bool english = Texts.CurrentLanguage == PatcherLanguage.English;
            // Hours and minutes drop the smallest unit: 3725 seconds gives 1 h 2 min, and 125
            // seconds gives 2 min 5 sec.
            if (time.TotalHours >= 1.0)
                return ((int)time.TotalHours).ToString() + (english ? " h " : " óra ") + time.Minutes.ToString() + (english ? " min" : " perc");
            if (time.TotalMinutes >= 1.0)
                return ((int)time.TotalMinutes).ToString() + (english ? " min " : " perc ") + time.Seconds.ToString() + (english ? " sec" : " másodperc");
            return Math.Max(0, time.Seconds).ToString() + (english ? " sec" : " másodperc");
        }
    }
}
