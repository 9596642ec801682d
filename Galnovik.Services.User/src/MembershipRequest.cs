/*
 * Request body for the status call, carrying the device serial number.
 */
namespace Galnovik.Services.User
{
    using Newtonsoft.Json;
    using System;

    [Serializable]
    public class MembershipRequest
    {
        public int deviceId;
    }
}
