/*
 * Holds configuration as a string dictionary whose known keys a subclass seeds in SetDefaults,
 * which ReadConfigFile may call to overwrite those keys from key=value lines of a text file. The
 * base constructor calls SetDefaults before the subclass constructor body runs, so the override
 * cannot rely on fields that the subclass constructor sets.
 */
using System.Runtime.Serialization;
using Shared.Extensions;
using NLog;

namespace Shared.Config;

[Serializable]
public abstract class GTAbstractConfig : Dictionary<string, string>
{
    [NonSerialized]
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    public const string FileSync = "file";
    public const string HttpSync = "http";
    public const string ServiceEnvWhiteList = "service.environment.whitelist";
    public const string ServiceUseWebApi = "service.use.webapi";

    protected abstract void SetDefaults(string cfgPath);

    /// <summary>
    /// The serialization constructor skips SetDefaults, so the dictionary starts empty.
    /// </summary>
    protected GTAbstractConfig(SerializationInfo info, StreamingContext context)
    {
    }
    
    protected GTAbstractConfig(string cfgPath)
    {
        SetDefaults(cfgPath);
    }

    protected void ReadConfigFile(string cfgPath)
    {
        using StreamReader sr = new(cfgPath);
        string line;

        while ((line = sr.ReadLine()) != null)
        {
            try
            {
                if (!line.Contains('='))
                {
                    continue;
                }

                // Empty lines were already skipped by the '=' check, so First() never sees an
                // empty string here; lines starting with ';' are comments.
                if (line.First() == ';')
                {
                    continue;
                }

                // Splits at the first '=', so values may contain '=': "a = b=c" gives key "a" and
                // value "b=c".
                int index = line.IndexOf('=');

                string key = line[..index].Trim();
                string val = line[(index + 1)..].Trim();

                // Keys that the defaults did not seed are ignored, so a file cannot add new keys.
                if (!ContainsKey(key))
                {
                    continue;
                }

                if (string.Equals(this[key], val, StringComparison.Ordinal))
                {
                    continue;
                }

                // A blank value keeps the default, except for the whitelist key, which may be
                // cleared to empty.
                if (val.IsEmpty() && !string.Equals(key, ServiceEnvWhiteList))
                {
                    continue;
                }

                this[key] = val;
            }
            catch (Exception e)
            {
                // A failing line is logged, and reading continues with the next line.
                Logger.Error("Line \"{0}\" has an invalid format. \nError: {1}", line, e);
            }
        }
    }
}
