/*
 * Immutable value pairing a character's X/Y velocity with a grounded flag.
 */
namespace Quavenia.Client;

public readonly record struct CharacterMotion(
    float VelocityX,
    float VelocityY,
    bool Grounded);
