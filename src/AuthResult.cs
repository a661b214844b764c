/*
 * Field-only result holder with no logic; its strings start empty rather than null, and MaxDevices
 * starts at one.
 */
using System.Web.Script.Serialization;

namespace TongueIME
{
    public sealed class AuthResult
    {
        public bool Ok;
        public bool Network;
        public bool Offline;
        public int Devices;
        public string Code = "";
        public string Message = "";
        public string Token = "";
        public string Username = "";
        public string ExpiresAt = "";
        public int MaxDevices = 1;
    }
}
