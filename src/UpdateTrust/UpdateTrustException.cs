namespace DalriRix.Agent.UpdateTrust;

internal sealed class UpdateTrustException(UpdateTrustFailureKind kind, string message, Exception? inner)
    : Exception(message, inner)
{
    public UpdateTrustFailureKind Kind { get; } = kind;

    /// <summary>
    /// Velopack and the task machinery wrap what a source throws, so the trust failure is looked
    /// for through inner exceptions and every branch of an AggregateException.
    /// </summary>
    public static UpdateTrustException? FindIn(Exception? ex) => ex switch
    {
        null => null,
        UpdateTrustException trust => trust,
        AggregateException aggregate => aggregate.InnerExceptions.Select(FindIn).FirstOrDefault(found => found is not null),
        _ => FindIn(ex.InnerException),
    };

    internal static UpdateTrustException Violation(string message, Exception? inner = null) =>
        new(UpdateTrustFailureKind.SecurityViolation, message, inner);
}

/// <summary>The root reached by <see cref="UpdateRootUpdater"/> and the exact bytes that were verified for it.</summary>
internal sealed record RootAdvanceResult(UpdateRootMetadata Root, byte[] RootBytes, bool Advanced);
