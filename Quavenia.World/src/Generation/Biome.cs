/*
 * Declares byte-sized codes for the seven surface biomes and the six vertical world layers; Ocean
 * and Sky are 0, so each is its enum's default value.
 */
namespace Quavenia.World.Generation;

public enum Biome : byte
{
    Ocean = 0,
    Dunes = 1,
    Verdant = 2,
    Hearthwell = 3,
    Mire = 4,
    Tundra = 5,
    Ironreach = 6
}

public enum WorldLayer : byte
{
    Sky = 0,
    Surface = 1,
    UpperCaverns = 2,
    DeepCaverns = 3,
    Underdeep = 4,
    Bedrock = 5
}
