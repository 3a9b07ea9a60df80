/*
 * Two plain data holders with no behaviour of their own. One carries an incoming session request:
 * requester details, a key string, requested access, a password flag and an expiry. The other
 * carries the answer: approval, granted value and a message.
 */
using System;

namespace RenviRel.Lite
{
    public sealed class IncomingRequest
    {
        public Guid SessionId { get; set; }
        public string RequesterCode { get; set; }
        public string RequesterName { get; set; }
        public string EphemeralKey { get; set; }
        public int RequestedAccess { get; set; }
        public bool PasswordAttempt { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
    }

    public sealed class SessionAnswerInfo
    {
        public Guid Id { get; set; }
        public bool Approved { get; set; }
        public int Granted { get; set; }
        public string EphemeralKey { get; set; }
        public string Message { get; set; }
    }
}
