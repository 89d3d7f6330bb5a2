/*
 * Reads how much space the plug-in's MySQL schema takes and rates it against the configured
 * maximum. It returns the rating and fills a DbSizeInfo with the numbers behind it.
 */
using System;
using System.Linq;
using MySql.Data.MySqlClient;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;

namespace Resto.Front.Api.ZatcaCashRegSA.DAL
{
    public enum DbSizeState
    {
        Unknown,
        Ok,
        Warning,
        OverLimit
    }

    public class DbSizeInfo
    {
        public double SizeInMB { get; set; }
        public double MaxSizeInMB { get; set; }
        public double LimitInPercent { get; set; }
    }

    public interface IDBSizeHandler
    {
        DbSizeState CheckDBSizeState(out DbSizeInfo state);
    }

    /// <summary>
    /// Compares the store's size with the settings' maximum: from WarningPercent of it the state is
    /// Warning, from the maximum on OverLimit. Unknown when the size cannot be read.
    /// </summary>
    internal class DBSizeHandler : IDBSizeHandler
    {
        /// <summary>
        /// Data plus index bytes of every table in one schema; IFNULL turns an empty schema into 0.
        /// </summary>
        private const string SizeQuery = "SELECT IFNULL(SUM(data_length + index_length), 0) FROM information_schema.TABLES WHERE table_schema = @schema";

        private readonly SettingsService _settingsService;

        public DBSizeHandler(SettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        public DbSizeState CheckDBSizeState(out DbSizeInfo state)
        {
            // The maximum is filled first, so callers get it even when the result is Unknown.
            state = new DbSizeInfo { MaxSizeInMB = _settingsService.MaxSizeInMB };
            try
            {
                using (var db = new PluginDbContext())
                {
                    // The schema is the database of the context's own connection.
                    var bytes = db.Database.SqlQuery<decimal>(SizeQuery, new MySqlParameter("@schema", db.Database.Connection.Database)).Single();
                    // Bytes to MB: 52,428,800 bytes give 50.0.
                    state.SizeInMB = (double)bytes / (1024 * 1024);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.DebugError("DB size can't be read", e);
                return DbSizeState.Unknown;
            }

            // Example: 50 MB of a 200 MB maximum is 25 percent. A zero maximum makes any nonzero
            // size infinite, so the result is OverLimit.
            state.LimitInPercent = state.SizeInMB / state.MaxSizeInMB * 100;
            if (state.LimitInPercent >= 100)
                return DbSizeState.OverLimit;
            return state.LimitInPercent >= _settingsService.WarningPercent ? DbSizeState.Warning : DbSizeState.Ok;
        }
    }
}
