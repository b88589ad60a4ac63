/*
 * Sends the shutdown details held in its base DTO to the server under this computer's name. A
 * failed call is only logged, so shutdown is never blocked by an unreachable server.
 */
using quamebex.Config;
using Shared.Info;
using Shared.Connection;

namespace quamebex.Info;

public class GTShutdownInfo : GTShutdownInfoDto
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    public void SendShutdownInfo()
    {
        try
        {
            GTGlobals.ConnectionHolder.StatusConnection.DoInvoke(GTConnectionConsts.SendShutdownInfoMethod, GTServiceConfig.ComputerName, this);
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }
}
