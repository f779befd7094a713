/*
 * Int-backed recovery choices whose zero default is the explicit None member.
 */
namespace Quavenia.Domain;

public enum TransferRecovery
{
    None = 0,
    ReturnToSource = 1,
    CompleteToDestination = 2
}
