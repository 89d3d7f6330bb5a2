using Resto.Front.Api.UI;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ChequeCopyPrinting
{
    internal partial class ChequeCopyPrintingHandler
    {
        /// <summary>
        /// Leaving the screen drops the selected past order, so the next document gets no QR.
        /// </summary>
        private void OnScreenChanged(ScreenChangedArgs args)
        {
            CurrentOrderId = null;
        }
    }
}
