/*
 * Lets services report a network error to StateInfoReporter.
 */
namespace Resto.Front.Api.ZatcaCashRegSA.Services.StateInfo
{
    public interface IStateInfoReporter
    {
        void AddNetworkError();
    }
}
