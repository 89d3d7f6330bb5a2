// Stand-in for the host's plug-in SDK (Resto.Front.Api): users, print documents, UI access and exceptions.
using System;
using System.Xml.Linq;

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IRole
    {
        string Name { get; }
    }

    public class User : IUser
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}

namespace Resto.Front.Api.Data.Print
{
    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message, object owner = null);
        void ShowErrorPopup(string message, object owner = null);
    }

    public class ScreenChangedArgs
    {
        public string ScreenName { get; set; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>Thrown from a cheque task processor to refuse the cash register operation.</summary>
    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message)
        {
        }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry) : base(message)
        {
            CanRetry = canRetry;
        }

        public bool CanRetry { get; }
    }
}
