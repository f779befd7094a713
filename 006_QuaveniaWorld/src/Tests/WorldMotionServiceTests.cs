using Xunit;
using Quavenia.Character;
using Quavenia.Content;
using Quavenia.Content.Localization;
using Quavenia.Combat;
using Quavenia.Domain;
using Quavenia.Items;
using Quavenia.Storage;

namespace Quavenia.World.Tests;

public sealed class WorldMotionServiceTests
{
}
