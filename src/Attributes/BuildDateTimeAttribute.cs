/*
 * Assembly-level marker that holds a build date string and parses it on each read of
 * BuildDateTime.
 */
using System;
using System.Globalization;

namespace Resto.Front.Api.ZatcaCashRegSA.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
    internal sealed class BuildDateTimeAttribute : Attribute
    {
        private readonly string _date;
        /// <summary>
        /// ParseExact throws FormatException unless the stored string has exactly the dd.MM.yyyy
        /// shape.
        /// </summary>
        public DateTime BuildDateTime => DateTime.ParseExact(_date, "dd.MM.yyyy", new CultureInfo("ru-Ru"));
        public BuildDateTimeAttribute(string buildDateTime)
        {
            _date = buildDateTime;
        }
    }
}
