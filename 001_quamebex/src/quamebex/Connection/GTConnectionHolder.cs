/*
 * Creates and owns the three hub connections of one process. The same role flag goes to each, so
 * each registers only the handlers for that role, and all three are closed together.
 */
using quamebex.Config;
using quamebex.Connection.Builder;
using NLog;

namespace quamebex.Connection
{
    public class GTConnectionHolder
    {
        #region Properties

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public GTMainConnection MainConnection { get; set; }
        public GTSatelliteConnection SatelliteConnection { get; set; }
        public GTStatusConnection StatusConnection { get; set; }

        #endregion

        #region Constructors

        public GTConnectionHolder(bool isMain)
        {
            // All three are created whatever the role; main registers handlers on main and status,
            // satellite only on satellite.
            MainConnection = new GTMainConnection(isMain);
            SatelliteConnection = new GTSatelliteConnection(isMain);
            StatusConnection = new GTStatusConnection(isMain);
        }

        #endregion

        #region Methods

        public void CloseConnections()
        {
            MainConnection.CloseConnection();
            SatelliteConnection.CloseConnection();
            StatusConnection.CloseConnection();
            Logger.Debug("Closed all connections");
        }

        #endregion
    }
}
