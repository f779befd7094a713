/*
 * Picks a spawn state whose X position is at least one collider width from every active and
 * reserved position. Candidates lie in a row at SpawnYPixels, starting at SpawnXPixels and
 * stepping by collider width plus 8 px in increasing X; the first clear candidate wins.
 */
namespace Quavenia.Simulation;

public static class MovementSpawnAllocator
{
    private const int SpawnSpacingPaddingPixels = 8;

    public static MovementState FindNonOverlappingSpawn(
        MovementSettings settings,
        IEnumerable<MovementState> activeStates,
        IEnumerable<FixedVector2>? reservedSpawnPositions = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(activeStates);
        settings.Validate();

        var reservedPositions = activeStates
            .Select(state => state.Position)
            .Concat(reservedSpawnPositions ?? Array.Empty<FixedVector2>())
            .ToArray();
        var spawnY = checked(settings.SpawnYPixels * 1_000_000L);
        var minimumSeparation = checked(settings.ColliderWidthPixels * 1_000_000L);
        var spawnStepPixels = checked(settings.ColliderWidthPixels + SpawnSpacingPaddingPixels);

        // Slots are farther apart than the collider width, so each position can block at most
        // two slots; with n positions one of the 2n + 1 candidates is always free.
        for (var candidateIndex = 0; candidateIndex <= 2 * reservedPositions.Length; candidateIndex++)
        {
            var spawnXPixels = checked(settings.SpawnXPixels + candidateIndex * spawnStepPixels);
            var spawnX = checked(spawnXPixels * 1_000_000L);
            // Only X distance counts. The difference is taken in decimal so two extreme long
            // coordinates cannot overflow. With width 32, slots sit 40 px apart, and a position 32
            // px or more away does not block a slot.
            if (reservedPositions.All(position =>
                Math.Abs((decimal)position.XMicroPixels - spawnX) >= minimumSeparation))
            {
                return MovementState.AtSpawn(settings) with { Position = new FixedVector2(spawnX, spawnY) };
            }
        }

        throw new InvalidOperationException("Could not find a non-overlapping development spawn slot.");
    }
}
