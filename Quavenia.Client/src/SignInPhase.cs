/*
 * Seven sign-in phases, numbered from zero, so an unset value reads as Idle.
 */
#nullable enable

namespace Quavenia.Client;

public enum SignInPhase
{
    Idle,
    WaitingForBrowser,
    Finishing,
    Failed,
    Cancelled,
    AccountCreated,
    WelcomeBack,
}
