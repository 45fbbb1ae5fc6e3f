using System;
using System.Net;

namespace CameraController
{
    /// <summary>
    /// Holds the status code and response text of one GET request.
    /// </summary>
    internal class HttpCommandResult
    {
        internal String body;
        internal HttpStatusCode status;
    }
}
