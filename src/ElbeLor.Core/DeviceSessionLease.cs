namespace ElbeLor.Core;

/// <summary>
/// Per-code, machine-wide single-instance lock. The lock lives for the
/// whole support session so a duplicate Agent launch with the same code
/// is refused at once with a Persian message rather than joining the
/// broker a second time with the same credentials.
/// The kernel releases it if the Agent crashes, so no stale lock survives.
/// </summary>
public sealed class DeviceSessionLease : IDisposable
{
    private readonly Mutex _mutex;
    private bool _disposed;

    private DeviceSessionLease(Mutex mutex) { _mutex = mutex; }

    public static DeviceSessionLease Acquire(string code)
    {
        if (!SessionCode.IsValid(code)) throw new ArgumentException("Invalid support code.", nameof(code));
        Mutex? mutex = null;
        bool acquired;
        try
        {
            mutex = new Mutex(false,
                @"Global\PDesk.Customer." + SessionCode.Normalize(code));
            try { acquired = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired)
                throw new InvalidOperationException("جلسه‌ای با همین کد روی این سیستم فعال است؛ دوباره شروع پشتیبانی را بزنید تا کد تازه ساخته شود.");
            return new DeviceSessionLease(mutex);
        }
        catch (UnauthorizedAccessException ex)
        {
            mutex?.Dispose();
            throw new InvalidOperationException("Agent مشتری در حساب دیگری روی این سیستم فعال است یا دسترسی به قفل جلسه ممکن نیست. ابتدا نسخهٔ قبلی را ببندید.", ex);
        }
        catch
        {
            mutex?.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // ReleaseMutex must run on the thread that acquired the mutex, otherwise it throws.
        _mutex.ReleaseMutex();
        _mutex.Dispose();
        _disposed = true;
    }
}
