/*
 * Exception that carries only a caller-supplied message, passed unchanged to Exception.
 */
using System;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.OpenVPN
{
    public class OvpnNotSignedException : Exception
    {
        public OvpnNotSignedException(string message) : base(message)
        {

        }
    }
}
