namespace SylaNo.Core;

// Скорость сети по двум показаниям счётчика байт, в МБ/с.
public static class NetRate
{
    public static double MBps(long prevBytes, long curBytes, double seconds)
    {
        // Intervals of 0.2 s or less return 0, which avoids jumpy rates from a very short
        // interval; a negative previous value marks "no reading yet".
        if (prevBytes < 0 || seconds <= 0.2) return 0;
        var delta = curBytes - prevBytes;
        // A counter that went backwards, for example after an adapter reset, gives 0 rather than a
        // negative speed.
        if (delta < 0) return 0;
        // Example: 10485760 bytes over 2 s gives 5 MB/s.
        return Math.Round(delta / seconds / 1048576.0, 2);
    }
}
