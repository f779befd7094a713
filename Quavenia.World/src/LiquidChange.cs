/*
 * Carries one liquid cell update: a cell byte at a long X, Y position.
 */
using System.Collections.Concurrent;
using Quavenia.Domain;

namespace Quavenia.World;

public sealed record LiquidChange(long X, long Y, byte Cell);
