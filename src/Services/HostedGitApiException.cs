/*
 * An exception for hosted Git service failures. It carries an error kind and an optional HTTP
 * status code, and only this assembly can create it.
 */
using System.Net;

namespace Galvolia.Api.Services;

public sealed class HostedGitApiException : Exception
{
    internal HostedGitApiException(
        HostedGitError error,
        string message,
        HttpStatusCode? statusCode = null)
        : base(message)
    {
        Error = error;
        StatusCode = statusCode;
    }

    public HostedGitError Error { get; }

    public HttpStatusCode? StatusCode { get; }
}
