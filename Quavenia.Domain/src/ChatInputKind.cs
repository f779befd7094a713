/*
 * Five input kinds with implicit values 0 to 4; a default value is Nothing.
 */
namespace Quavenia.Domain;

public enum ChatInputKind { Nothing, Send, Emote, Social, Error }
