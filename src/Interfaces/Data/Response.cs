/*
 * Result types passed back over remoting: a success flag with a message, and in the generic form
 * also a value. Both are Serializable and read-only after construction, so they are copied to the
 * client by value. ToString gives "Success: …" or "Error: …".
 */
using System;

namespace Brarovo.Front.Automation.Launcher.Interfaces.Data
{
    [Serializable]
    public class Response
    {
        public Response(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        public bool Success { get; }

        public string Message { get; }

        public override string ToString() => $"{(Success ? "Success" : "Error")}: {Message}";
    }

    [Serializable]
    public class Response<T> : Response
    {
        public Response(bool success, string message, T value)
            : base(success, message)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
