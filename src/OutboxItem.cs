/*
 * Immutable positional record holding one outbox entry's id, kind, JSON payload and attempt count.
 */
namespace DalriRix.Agent;

internal sealed record OutboxItem(long Id, string Kind, string PayloadJson, int Attempts);
