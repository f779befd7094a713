/*
 * Declares an xUnit test class for world motion that holds no test methods.
 */
using Xunit;
using Quavenia.Domain;

namespace Quavenia.World.Tests;

public sealed class WorldMotionServiceTests
{
}
