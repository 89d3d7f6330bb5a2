using System;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ShiftDataManager
{
    public interface IShiftDataManager
    {
        void SaveShiftData(ICashRegisterInfo device);
        ShiftData GetShiftData(ICashRegisterInfo device);
        void DeleteShiftData(ICashRegisterInfo device);
    }

    /// <summary>
    /// Keeps the open session of each cash register in the host's custom data, so it outlives a
    /// restart of the plug-in.
    /// </summary>
    internal class ShiftDataManager : IShiftDataManager
    {
        private static string Key(ICashRegisterInfo device) => $"shiftData_{device.Id}";

        public void SaveShiftData(ICashRegisterInfo device)
        {
            var shiftData = new ShiftData { ShiftNumber = device.SessionNumber, Date = DateTime.UtcNow };
            PluginContext.Operations.AddOrUpdateCustomData(Key(device), shiftData.ToJson());
        }

        /// <summary>
        /// Null when no session was opened since the last Z report.
        /// </summary>
        public ShiftData GetShiftData(ICashRegisterInfo device)
        {
            return PluginContext.Operations.TryGetCustomData(Key(device)).FromJson<ShiftData>();
        }

        public void DeleteShiftData(ICashRegisterInfo device)
        {
            PluginContext.Operations.DeleteCustomData(Key(device));
        }
    }
}
