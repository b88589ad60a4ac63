/*
 * Wraps a native licensing library loaded from the DLL named by DllName. The constructor reads the
 * license server from config (defaulting to 7766@localhost) and calls Greetings. CheckOutLicense
 * requests the service feature and caches success, CheckInLicense returns the license, and UnLoad
 * calls Goodbye to release all features. One static semaphore serializes these native calls across
 * all instances. HasLicense is a static flag holding the result of the last real checkout attempt.
 * In loud mode a failed checkout also logs the translated error text.
 */
using System.Runtime.InteropServices;
using Shared.Extensions;

namespace quamebex.Lics;

public class GTLicenseManager : IDisposable
{
    public const string DllName = "gt_user_x86e_win64.dll";
    private const string MainFeature = "gardenor_service";
    private const string Version = "13.0";

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private static readonly SemaphoreSlim Semaphore = new(1);
    private readonly string _licServer;
    private readonly bool _loud;
    /// <summary>
    /// The cached native result: 1 means a license is held. CheckInLicense and a failed checkout
    /// reset it to 0.
    /// </summary>
    private int _answer;

    public GTLicenseManager(bool loud)
    {
        Semaphore.Wait();

        try
        {
            _loud = loud;
            // An empty setting falls back to the default server in port@host form.
            _licServer = !GTGlobals.Config["service.lic.server"].IsEmpty()
                ? GTGlobals.Config["service.lic.server"]
                : "7766@localhost";
            Greetings(_licServer);
        }
        finally
        {
            Semaphore.Release();
        }
    }

    public static bool HasLicense { get; private set; }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Semaphore?.Dispose();
        }
    }

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    private static extern int CheckinLicense(string feature, string version, string server);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    private static extern int CheckoutLicense_silence(string feature, string version, string server);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    private static extern int Goodbye(bool returnAllFeatures);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    private static extern int Greetings(string server);

    public void CheckInLicense()
    {
        try
        {
            Semaphore.Wait();

            _answer = 0;
            _ = CheckinLicense(MainFeature, Version, _licServer);
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
        finally
        {
            Semaphore.Release();
        }
    }

    public bool CheckOutLicense()
    {
        // Fast path: with a license already held, it returns without locking or asking the server
        // again, and HasLicense stays as it was.
        if (_answer == 1)
        {
            return true;
        }

        Semaphore.Wait();

        try
        {
            // Silent mode calls the native checkout directly. Loud mode goes through
            // CheckoutLicense, which also logs the translated reason for a failure.
            _answer = _loud ? CheckoutLicense() : CheckoutLicense_silence(MainFeature, Version, _licServer);
        }
        catch (Exception ex)
        {
            // An exception from the native call, such as DllNotFoundException when the DLL cannot
            // be loaded, is treated as having no license.
            _answer = 0;
            Logger.Error("No free license for application {0} on server {1}. \nError: {2}", MainFeature, _licServer,
                ex);
            HasLicense = false;
        }
        finally
        {
            Semaphore.Release();
        }

        // Any result other than 1, including 0 and every negative error code, counts as a failure.
        if (_answer != 1)
        {
            Logger.Error("No free license for application {0} on server {1}.", MainFeature, _licServer);
            HasLicense = false;
        }
        else
        {
            HasLicense = true;
        }

        return HasLicense;
    }

    /// <summary>
    /// Static, so it can release the features without an instance.
    /// </summary>
    public static void UnLoad()
    {
        try
        {
            Semaphore.Wait();
            _ = Goodbye(true);
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
        finally
        {
            Semaphore.Release();
        }
    }

    private int CheckoutLicense()
    {
        var answer = CheckoutLicense_silence(MainFeature, Version, _licServer);
        if (answer == 1)
        {
            return answer;
        }

        // The empty collection expression runs the translator's constructor, so a full table is
        // built for each failed loud checkout.
        GTFlexErrorTranslate flexErrorTranslate = [];
        if (flexErrorTranslate.TryGetValue(answer, out var value))
        {
            Logger.Error(value);
        }
        else
        {
            // Codes with no entry, for example 0 or anything below -208, are logged as a bare
            // number.
            Logger.Error("Can not obtain license, cause of error {0}", answer);
        }

        Logger.Error("Tried to get license {0}/{1} from server {2}", MainFeature, Version, _licServer);

        return answer;
    }
}
