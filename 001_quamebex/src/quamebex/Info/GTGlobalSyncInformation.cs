/*
 * Keeps a process-wide count of the files and bytes still to synchronize and sends a readable
 * progress line over the status connection. AddFilesToSync raises the totals as files are found.
 * SendStartCopy switches the message prefix from preparing to synchronizing. SendFinishedFile
 * lowers the totals for each copied file and sends at most one update every 30 seconds. Reset
 * clears everything, sends an empty status and restores the preparing prefix. All state is static,
 * so every caller shares the same counters and text. No status is sent when the configured sync
 * handler is the HTTP one.
 */
using System.Globalization;
using Shared.Connection;
using quamebex.Config;

namespace quamebex.Info;

public static class GTGlobalSyncInformation
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// A single slot, so only one AddFilesToSync call at a time updates the totals and builds the
    /// message.
    /// </summary>
    private static readonly SemaphoreSlim SemaphoreSlim = new(1);

    private static int _filesToCopy;
    private static long _sizeToCopy;

    /// <summary>
    /// The message prefix: SendStartCopy replaces it and Reset restores it.
    /// </summary>
    private static string _text = "Prepare synchronization. Found ";
    /// <summary>
    /// MinValue means nothing has been sent since Reset, so the next finished file reports at once.
    /// </summary>
    private static DateTime _lastUpdate = DateTime.MinValue;

    public static void AddFilesToSync(long length, int files, string name)
    {
        try
        {
            SemaphoreSlim.Wait();
            _ = Interlocked.Add(ref _filesToCopy, files);
            _ = Interlocked.Add(ref _sizeToCopy, length);

            // The prefix ends with a space and the format adds another. After adding 3 files
            // totalling 2048 bytes, the text is "Prepare synchronization. Found  Files 3 / 2 kb".
            SendStatus($"{_text} Files {_filesToCopy} / {GetSizeWithUnit(_sizeToCopy)}", name);
        }
        catch (Exception e)
        {
            Logger.Debug(e);
        }
        finally
        {
            _ = SemaphoreSlim.Release();
        }
    }

    public static void Reset(string name)
    {
        _lastUpdate = DateTime.MinValue;
        _filesToCopy = 0;
        _sizeToCopy = 0;

        // The empty text clears the status shown for this name. The prefix is restored afterwards
        // so the next run starts in the preparing state.
        SendStatus(string.Empty, name);
        _text = "Prepare synchronization. Found ";
    }

    public static void SendFinishedFile(long length, string name)
    {
        _ = Interlocked.Decrement(ref _filesToCopy);
        // Subtracts the file's length from the remaining bytes.
        _ = Interlocked.Add(ref _sizeToCopy, length * -1);
        // Throttle: the first finished file after Reset reports at once, then at most every 30
        // seconds. Files finished in between are counted but not reported until the next send.
        if (_lastUpdate == DateTime.MinValue || DateTime.Now - _lastUpdate >= TimeSpan.FromSeconds(30))
        {
            SendStatus($"{_text} Files {_filesToCopy} / {GetSizeWithUnit(_sizeToCopy)}", name);
            _lastUpdate = DateTime.Now;
        }
    }

    public static void SendStartCopy()
    {
        _text = "Synchronizing. Remaining ";
    }

    private static string GetSizeWithUnit(long bytes)
    {
        // A zero or negative total is shown as a bare "0" with no unit, and Log10 never sees a
        // non-positive value.
        if (bytes <= 0)
        {
            return "0";
        }

        string[] sizes = ["b", "kb", "MB", "GB", "TB"];
        // The unit index is the whole part of the base-1024 logarithm. For 1536 bytes,
        // log10(1536)/log10(1024) ≈ 1.06, so the index is 1 ("kb").
        int order = (int)(Math.Log10(bytes) / Math.Log10(1024));
        // 1536 / 1024^1 = 1.5, which the format below prints as "1.5 kb". At most one decimal is
        // kept, and thousands get a group separator.
        decimal num = Convert.ToDecimal(bytes / Math.Pow(1024, order));
        // Fixes the decimal point to "." whatever the machine's culture is.
        NumberFormatInfo nfi = new() { NumberDecimalSeparator = "." };
        return num.ToString("#,##0.#", nfi) + " " + sizes[order];
    }

    private static void SendStatus(string txt, string name)
    {
        // In HTTP sync mode, progress is never pushed over the status connection.
        if (GTGlobals.Config[GTServiceConfig.ServiceSyncHandler].Equals(GTServiceConfig.HttpSync))
        {
            return;
        }

        try
        {
            // Failures are only logged, so a status problem never interrupts the synchronization.
            GTGlobals.ConnectionHolder.StatusConnection.DoInvoke(GTConnectionConsts.UpdateStatusMethod, name, txt);
        }
        catch (Exception e)
        {
            Logger.Error("Server not reachable");
            Logger.Debug(e);
        }
    }
}
