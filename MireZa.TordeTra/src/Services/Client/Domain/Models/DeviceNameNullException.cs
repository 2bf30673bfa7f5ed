using System;

namespace MireZa.TordeTra.Services.Client.Domain.Models
{
    /// <summary>
    /// Thrown when a device name is missing.
    /// </summary>
    public class DeviceNameNullException : Exception
    {
        public DeviceNameNullException(string message) : base(message) { }
    }
}
