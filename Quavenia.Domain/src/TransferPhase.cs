/*
 * Seven int-backed phases numbered 1 to 7, so a zero value names none.
 */
namespace Quavenia.Domain;

public enum TransferPhase
{
    ActiveSource = 1,
    PreparingDestination = 2,
    CharacterFrozen = 3,
    StateCommitted = 4,
    OwnershipTransferred = 5,
    ActiveDestination = 6,
    ReturnedToSource = 7
}
