using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A RADIUS challenge was refused and must be started again.
/// </summary>
public class RadiusReinitializeException(HttpException innerException, string message) : Exception(message, innerException);
