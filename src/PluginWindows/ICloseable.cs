using System;

namespace Resto.Front.Api.ZatcaCashRegSA.PluginWindows
{
    /// <summary>
    /// A view model that asks its window to close.
    /// </summary>
    public interface ICloseable
    {
        event EventHandler CloseRequest;
    }
}
