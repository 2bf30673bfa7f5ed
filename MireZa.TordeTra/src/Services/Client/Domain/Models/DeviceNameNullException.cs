using System;

namespace MireZa.TordeTra.Services.Client.Domain.Models
{
    /// <summary>
    /// Thrown when a device name is missing. The file is named after the team name, but the class
    /// refers to the device name.
    /// </summary>
    public class DeviceNameNullException : Exception
    {
        public DeviceNameNullException(string message) : base(message) { }
    }
}
