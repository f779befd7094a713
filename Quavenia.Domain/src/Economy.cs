/*
 * Gold ledger records: each entry moves an amount from a debit account to a credit account, and a
 * report totals the gold.
 */
namespace Quavenia.Domain;

public sealed record GoldLedgerEntry(
    long EntryId,
    Guid OperationId,
    int Line,
    string Category,
    string Reason,
    Guid DebitAccountId,
    Guid CreditAccountId,
    long Amount,
    Guid? ActorCharacterId,
    Guid? CorrelationId,
    DateTimeOffset OccurredAt);

public sealed record GoldConservationReport(
    long TotalMinted,
    long TotalSunk,
    long CirculatingBalance,
    IReadOnlyList<string> Discrepancies)
{
    /// <summary>
    /// Both checks must pass; for example, 1000 minted and 300 sunk needs a circulating balance of
    /// 700.
    /// </summary>
    public bool Conserved => Discrepancies.Count == 0 && TotalMinted - TotalSunk == CirculatingBalance;
}
