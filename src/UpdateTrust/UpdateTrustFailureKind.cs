/*
 * Classifies an update trust failure as either a security violation or a deferral.
 */
namespace DalriRix.Agent.UpdateTrust
{
    internal enum UpdateTrustFailureKind
    {
        SecurityViolation,
        Deferral
    }
}
